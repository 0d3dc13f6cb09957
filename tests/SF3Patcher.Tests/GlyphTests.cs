using System.Linq;
using Xunit;

namespace SF3Patcher.Tests
{
    // GlyphManager is one store for the whole run, loaded from Data/glyphs.json in the current
    // directory. Glyphs added here use bytes in the second byte of pixel rows, which no shipped
    // glyph has, and the shipped-file test counts only ASCII code points.
    public class GlyphTests
    {
        static byte[] Pattern(byte mark)
        {
            var bits = new byte[32];
            for (var i = 3; i < 32; i += 2) bits[i] = mark;
            return bits;
        }

        [Fact]
        public void ShippedFileHasOneSixteenHighGlyphPerPrintableAsciiCodePoint()
        {
            for (ushort c = 0x20; c <= 0x7E; c++)
            {
                var found = GlyphManager.GetAllGlyphs().Where(g => g.Unicode == c).ToList();
                Assert.Single(found);
                Assert.Equal(16u, found[0].Height);
                Assert.Equal(32, found[0].Bits.Length);
            }
        }

        [Fact]
        public void MetricsRowGivesTheAdvanceAndIsNotDrawn()
        {
            var space = GlyphManager.GetGlyph(' ');
            var i = GlyphManager.GetGlyph('i');
            var w = GlyphManager.GetGlyph('W');

            Assert.Equal(3, space.Right);
            Assert.True(i.Right < w.Right);
            Assert.Equal(2 * i.Bits[1], i.NNRight);
            // Row 0 (two scaled rows of 32 pixels at scale 2) is blank although Bits[1] is set.
            Assert.All(w.NNByteArray.Take(2 * 32), b => Assert.Equal(0, b));
        }

        [Fact]
        public void FillGlyphsDropsATrailingPartialGlyph()
        {
            var font = Pattern(0x11).Concat(Pattern(0x12)).Concat(Pattern(0x13)).Concat(new byte[4]).ToArray();

            var glyphs = GlyphManager.FillGlyphs(font, 16, 32);

            Assert.Equal(3, glyphs.Count);
            Assert.Equal(Pattern(0x13), glyphs[2].Bits);
        }

        [Fact]
        public void FillGlyphsReusesAKnownGlyph()
        {
            var shipped = GlyphManager.GetGlyph('A');
            var font = shipped.Bits.Concat(Pattern(0x21)).Concat(Pattern(0x21)).ToArray();

            var glyphs = GlyphManager.FillGlyphs(font, 16, 32);

            Assert.Same(shipped, glyphs[0]);
            Assert.Same(glyphs[1], glyphs[2]);
            Assert.Equal(0, glyphs[1].Unicode);
            Assert.Single(GlyphManager.GetAllGlyphs(), g => g.Bits.SequenceEqual(Pattern(0x21)));
        }

        [Fact]
        public void GetLeftAndTrimmedFindTheInkOfASmallGlyph()
        {
            // Metrics row: right edge 5. A 2x2 block at columns 2-3, rows 3-4.
            var bits = new byte[32];
            bits[1] = 5;
            bits[6] = bits[8] = 0x30;
            var glyph = new Glyph('x', bits);

            Assert.Equal(2, glyph.GetLeft());
            // Blank rows and columns go; 0xff pads the rest. Of the two padding columns left of
            // Left, the shift drops one and keeps the next.
            var trimmed = glyph.Trimmed;
            var inked = Enumerable.Range(0, 256).Where(n => trimmed[n] != 0xff);
            Assert.Equal(new[] { 1, 2, 17, 18 }, inked);
            Assert.All(inked, n => Assert.Equal(1, trimmed[n]));
            Assert.Null(new Glyph(' ', new byte[32]).Trimmed);
        }
    }
}
