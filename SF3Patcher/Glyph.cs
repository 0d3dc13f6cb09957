/*
 * Holds one bitmap font glyph as packed one-bit-per-pixel rows and derives several views of it: a
 * scaled GDI+ Bitmap, a grayscale byte array enlarged by nearest neighbour, a hex string and a
 * trimmed 16×16 grid. The Bitmap, string and trimmed grid are built lazily on first use. The
 * enlarged array is built in the constructor and again on each SetNNScale call. GlyphManager keeps
 * one shared, process-wide list of glyphs, loaded from Data/glyphs.json under the current
 * directory when the class is first used and written back by Save. Lookups go by Unicode value or
 * by exact byte content, and FillGlyphs cuts a font blob into glyphs, reusing stored entries with
 * identical bytes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace SF3Patcher
{
    [Serializable]
    public class Glyph
    {
        [IgnoreDataMember]
        readonly Lazy<string> _toString;
        [IgnoreDataMember]
        readonly Lazy<byte[]> _trimmed;
        [IgnoreDataMember] 
        Lazy<Bitmap> _bitmap;
        /// <summary>
        /// Grayscale pixels at NNImageScale, one byte each (255 for ink, 0 for blank), row-major
        /// with NNBMPWidth bytes per row. It is replaced whenever SetNNScale runs, and is null if
        /// Width is 0 or building failed.
        /// </summary>
        public byte[] NNByteArray;
        public Glyph(ushort unicode, byte[] bits, bool isExtended = false, uint width = 16)
        {
            Unicode = unicode;
            Bits = bits;
            Width = width;
            // Each row takes width/8 bytes, so 32 bytes at width 16 give 2 bytes per row and a
            // Height of 16. Width must be at least 8, or width/8 is zero and the division throws.
            Height = (uint)bits.Length / (width / 8);
            // The bitmap, string and trimmed form are built only on first use, not during
            // construction.
            _bitmap = new Lazy<Bitmap>(ProduceBitmap);
            _toString = new Lazy<string>(ToStringFunction);
            IsExtended = isExtended;
            _trimmed = new Lazy<byte[]>(GlyphTrim);
            // Builds NNByteArray now at scale 2. It must come after Bits, Width, Height and
            // IsExtended are set, since ProduceNNByteArray reads all of them.
            SetNNScale(2);
        }
        public byte[] Bits { get; set; }
        public uint Height { get; set; }
        [IgnoreDataMember] public uint ImageScale { get; private set; } = 1;
        public bool IsExtended { get; set; }
        [IgnoreDataMember] public uint NNImageScale { get; private set; } = 1;
        public uint Width { get; set; }
        [IgnoreDataMember] public uint BMPWidth => Width * ImageScale;
        [IgnoreDataMember] public uint BMPHeight => Height * ImageScale;
        /// <summary>
        /// These are the bounds GlyphTrim uses, in ImageScale units. Non-extended glyphs start at
        /// their leftmost inked column, Top skips the first row and Bottom the last, and Right
        /// comes from the second byte of Bits read as a signed value. Extended glyphs span the full
        /// bitmap.
        /// </summary>
        [IgnoreDataMember] public int Left => (IsExtended ? 0 : GetLeft()) * (int)ImageScale;
        [IgnoreDataMember] public int Right => IsExtended ? (int)BMPWidth : (sbyte)Bits[1] * (int)ImageScale;
        [IgnoreDataMember] public uint Top => IsExtended ? 0 : ImageScale;
        [IgnoreDataMember] public uint Bottom => IsExtended ? BMPHeight : BMPHeight - ImageScale;
        [IgnoreDataMember] public Bitmap Bitmap => _bitmap.Value;
        [IgnoreDataMember] public uint NNBMPWidth => Width * NNImageScale;
        [IgnoreDataMember] public uint NNBMPHeight => Height * NNImageScale;
        [IgnoreDataMember] public int NNRight => IsExtended ? (int)NNBMPWidth : (sbyte)Bits[1] * (int)NNImageScale;

        [IgnoreDataMember] public byte[] Trimmed => _trimmed.Value;

        public ushort Unicode { get; set; }
        public override string ToString() => _toString.Value;

        /// <summary>
        /// ORs every big-endian byte pair (one 16-pixel row) into one mask, then counts the leading
        /// zero bits, which gives the leftmost column inked in any row. Rows 0x0F00 and 0x0080 give
        /// 0x0F80 and a result of 4. An all-zero mask exits the loop once the count passes 16 and
        /// returns 0. Bits is read in pairs, so an odd length throws.
        /// </summary>
        public int GetLeft()
        {
            ushort val = 0;
            int bits = 0;
            for (int i = 0; i < Bits.Count(); i += 2) val |= (ushort)((Bits[i] << 8) | Bits[i + 1]);

            while ((val & 0x8000) == 0)
            {
                val <<= 1;
                bits++;
                if (bits > 16)
                {
                    bits = 0;
                    break;
                }
            }

            return bits;
        }

        /// <summary>
        /// Changing the scale rebuilds NNByteArray at once, and NNBMPWidth and NNBMPHeight follow
        /// it.
        /// </summary>
        public void SetNNScale(uint scale)
        {
            NNImageScale = scale;
            NNByteArray = ProduceNNByteArray();
        }

        /// <summary>
        /// Writes two uppercase hex digits per byte, so {0x0A, 0xFF} becomes "0AFF", and equal Bits
        /// always give equal strings.
        /// </summary>
        string ToStringFunction()
        {
            var result = "";
            foreach (var bit in Bits) result += bit.ToString("X2");
            return result;
        }

        Bitmap ProduceBitmap()
        {
            if (Width == 0) return null;
            var handle = default(GCHandle);
            try
            {
                // Pixels are filled row by row, reading each byte's bits from 0x80 down. Set bits
                // become opaque black 0xFF000000 and clear bits become white.
                var result = new uint[Height, Width];
                int cur = 0;
                for (var h = 0; h < Height; h++)
                for (var w = 0; w < Width / 8; w++)
                {
                    var i = 0;
                    for (byte b = 0x80; b != 0; b >>= 1)
                    {
                        if ((Bits[cur] & b) != 0)
                            result[h, w * 8 + i] = 0xFF000000;
                        else
                            result[h, w * 8 + i] = 0xFFFFFFFF;
                        i++;
                    }

                    cur++;
                }

                // The array is pinned so the source Bitmap can wrap its memory directly with a
                // stride of Width*4 bytes. It must stay pinned until DrawImage has copied it into
                // scaled.
                handle = GCHandle.Alloc(result, GCHandleType.Pinned);
                var ptr = handle.AddrOfPinnedObject();
                using (var src = new Bitmap((int)Width, (int)Height, (int)Width * 4,
                    System.Drawing.Imaging.PixelFormat.Format32bppRgb, ptr))
                {
                    var scaled = new Bitmap((int)BMPWidth, (int)BMPHeight);
                    using (var graph = Graphics.FromImage(scaled))
                    {
                        // Half pixel offset with nearest-neighbour sampling turns each source
                        // pixel into a solid ImageScale×ImageScale block without blurred edges.
                        graph.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                        graph.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                        graph.DrawImage(src, 0, 0, scaled.Width, scaled.Height);
                    }

                    handle.Free();
                    return scaled;
                }
            }
            catch
            {
                // Any failure yields a null Bitmap rather than an exception.
                handle.Free();
                return null;
            }
        }

        byte[] ProduceNNByteArray()
        {
            if (Width == 0) return null;
            try
            {
                // Holds one byte per pixel of the enlarged image, while cur walks the source bytes
                // in order, Width/8 bytes per source row.
                var result = new byte[NNBMPHeight * NNBMPWidth];
                int cur = 0;
                for (var h = 0; h < Height; h++)
                for (var w = 0; w < Width / 8; w++)
                {
                    var i = 0;
                    for (byte b = 0x80; b != 0; b >>= 1)
                    {
                        var mask = b;
                        // Row 0 of a non-extended glyph is forced blank, matching Top.
                        if ((h == 0) && !IsExtended) mask = 0;
                        var color = (byte)((Bits[cur] & mask) != 0 ? 255 : 0);
                        // Copies the pixel into a square block. At scale 2 and width 16
                        // (NNBMPWidth 32), source row 1, column 3 with j=1 and k=0 lands at
                        // 32*(2+1)+3*2+0 = 102.
                        for (var j = 0; j < NNImageScale; j++)
                        for (var k = 0; k < NNImageScale; k++)
                            result[NNBMPWidth * (h * NNImageScale + j) + ((w * 8) + i) * NNImageScale + k] = color;

                        i++;
                    }

                    cur++;
                }

                return result;
            }
            catch
            {
                // Any failure leaves a null array.
                return null;
            }
        }

        /// <summary>
        /// Builds a 16×16 grid with one byte per cell: 1 for ink and 0 for blank inside the
        /// Left/Right/Top/Bottom bounds, 0xff outside them. It then removes every column and every
        /// row with no ink, not only the leading ones, shifts the rest left or up and pads with
        /// 0xff. It returns null if no cell inside the bounds remains.
        /// </summary>
        byte[] GlyphTrim()
        {
            var glyph = new byte[16 * 16];
            for (int gy = 0; gy < 16; ++gy)
            {
                for (int gx = 0; gx < 16; ++gx)
                {
                    {
                        glyph[gy * 16 + gx] = 0xff;
                        // 1 << (15 - gx) picks the column's bit within a 16-bit row, and for gx <
                        // 8 the bit is shifted down into a mask for the row's first byte. gx = 3
                        // gives 0x1000, then 0x10 in byte gy*2; gx = 10 gives 0x20 in byte gy*2+1.
                        var checked_bit = 1 << 15 - gx;
                        if ((checked_bit & 0xff00) > 0)
                        {
                            checked_bit >>= 8;
                        }
                        if (gx >= Left && gx < Right && gy >= Top && gy < Bottom)
                        {
                            try
                            {
                                // A read past the end of Bits is swallowed, leaving that cell at
                                // 0xff.
                                glyph[gy * 16 + gx] = (byte)((Bits[(gx + gy * 16) / 8] & checked_bit) > 0 ? 1 : 0);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
            }
            for (var px = 0; px < 16; ++px)
            {
                int inked = 0;
                for (int py = 0; py < 16; py++)
                {
                    // Cells of 0xff count as no ink, so a column summing to 0 holds only blank or
                    // out-of-bounds cells.
                    inked += (glyph[(py * 16 + px)] != 0xff) ? glyph[(py * 16 + px)] : 0;
                }

                if (inked == 0)
                {
                    // Shifts every column from px onward one place left and fills column 15 with
                    // 0xff.
                    for (int px2 = px; px2 < 16; ++px2)
                    {
                        for (var py = 0; py < 16; ++py)
                        {
                            glyph[(py * 16 + px2)] = (px2 == 15) ? (byte)0xff : glyph[py * 16 + px2 + 1];
                        }
                    }

                    int total = 0;
                    for (var py = 0; py < 16; ++py)
                    {
                        total += glyph[(py * 16 + px)];
                    }

                    // A column of sixteen 0xff cells sums to 0xff0 (4080). Anything less means
                    // real content moved into px, so px is checked again; once only padding
                    // remains, the loop moves on.
                    if (total < 0xff0)
                        px--;

                }
            }
            for (var py = 0; py < 16; ++py)
            {

                int inked = 0;
                for (var px = 0; px < 16; ++px)
                {
                    inked += (glyph[(py * 16 + px)] != 0xff) ? glyph[(py * 16 + px)] : 0;
                }

                // Removes empty rows the same way, moving later rows up and refilling row 15 with
                // 0xff.
                if (inked == 0)
                {
                    for (var py2 = py; py2 < 16; ++py2)
                    {
                        for (var px = 0; px < 16; ++px)
                        {
                            glyph[(py2 * 16 + px)] = (py2 == 15) ? (byte)0xff : glyph[(py2 + 1) * 16 + px];
                        }
                    }

                    int total = 0;
                    for (var px = 0; px < 16; ++px)
                    {
                        total += glyph[(py * 16 + px)];
                    }

                    if (total < 0xff0)
                        py--;

                }
            }

            // Any cell other than 0xff means something survived, and an all-0xff grid returns
            // null.
            for (var i = 0; i < 16; ++i)
            {
                for (var j = 0; j < 16; ++j)
                {
                    if (glyph[i * 16 + j] != 0xff)
                    {
                        return glyph;
                    }
                }
            }
            return null;
        }
    }

    public static class GlyphManager
    {
        /// <summary>
        /// The list constructor runs once, when the static glyphManager field is initialised on
        /// first use of GlyphManager. It creates the Data directory if needed and loads glyphs.json
        /// when present; without the file, the list starts empty.
        /// </summary>
        protected class GlyphManagerInner: List<Glyph>
        {
            public GlyphManagerInner()
            {
                System.IO.Directory.CreateDirectory(System.IO.Directory.GetCurrentDirectory() + "/Data");
                if (!System.IO.File.Exists(System.IO.Directory.GetCurrentDirectory() + "/Data/glyphs.json"))
                    return;
                var des = System.Text.Json.JsonSerializer.Deserialize<IEnumerable<Glyph>>(System.IO.File.ReadAllText(System.IO.Directory.GetCurrentDirectory() + "/Data/glyphs.json"));
                AddRange(des);
            }

            public void Save()
            {
                // Serialises the whole list and replaces glyphs.json; File.Delete does nothing
                // when the file is missing.
                var ser = System.Text.Json.JsonSerializer.Serialize(this);
                System.IO.File.Delete(System.IO.Directory.GetCurrentDirectory() + "/Data/glyphs.json");
                System.IO.File.WriteAllText(System.IO.Directory.GetCurrentDirectory() + "/Data/glyphs.json",ser);
            }


            public void RemoveDuplicates()
            {
                // Distinct keeps the first of each equal group in order. Glyph defines no Equals,
                // so equality is by reference and only the same instance listed twice is removed.
                var temp = this.Distinct().ToList();
                Clear();
                AddRange(temp);
            }

            public void CleanUp()
            {
                // Keyed by the hex string, so glyphs with equal Bits share one entry, holding the
                // last one written. Reading Trimmed runs GlyphTrim for every glyph.
                var trimmed = new Dictionary<string, byte[]>();
                foreach (var f in this)
                {
                    trimmed[f.ToString()] = f.Trimmed;
                }

                foreach (var f in this.Where(w => w.Unicode == 0))
                {
                    _ = trimmed[f.ToString()]?.Length;
                }
            }
        }

        private static readonly GlyphManagerInner glyphManager = new GlyphManagerInner();
        public static void Save()
        {
            glyphManager.Save();
        }

        public static void Add(ushort unicode, byte[] bytes, bool isExtended = false)
        {
            // An existing glyph with the same bytes is dropped, but only when its Bitmap renders
            // to non-null, and then a new 16-wide glyph is appended. Re-adding known bytes
            // therefore replaces the earlier entry, including its Unicode value.
            var glyph = GetGlyph(bytes);
            if (glyph?.Bitmap != null)
                glyphManager.Remove(glyph);
            glyphManager.Add(new Glyph(unicode, bytes, isExtended));
        }

        public static void Add(Glyph glyph)
        {
            glyphManager.Add(glyph);
        }

        public static void Remove(Glyph glyph)
        {
            glyphManager.Remove(glyph);
        }

        public static Glyph GetGlyph(ushort unicode)
        {
            // The first match wins, and null is returned when none matches.
            return glyphManager.Where(g => g.Unicode == unicode).FirstOrDefault();
        }

        public static Glyph GetGlyph(byte[] bytes)
        {
            return glyphManager.Where(g => g.Bits.SequenceEqual(bytes)).FirstOrDefault();
        }

        public static Bitmap GetBitmap(ushort unicode)
        {
            // With no match GetGlyph returns null, and reading Bitmap from it throws
            // NullReferenceException; the byte overload behaves the same.
            return GetGlyph(unicode).Bitmap;
        }

        public static Bitmap GetBitmap(byte[] bytes)
        {
            return GetGlyph(bytes).Bitmap;
        }

        public static IEnumerable<Glyph> GetAllGlyphs()
        {
            // Select wraps the list so callers cannot cast the result back to it. The sequence
            // reads the live list, and changing the list during enumeration throws.
            return glyphManager.Select(x => x);
        }

        /// <summary>
        /// Cuts font into glyphSize-byte pieces in order and drops any trailing partial piece, so
        /// 100 bytes at glyphSize 32 give 3 glyphs. Each piece reuses a stored glyph with identical
        /// bytes or is added with Unicode 0, so repeated pieces map to the same Glyph. The result
        /// holds one entry per piece.
        /// </summary>
        public static List<Glyph> FillGlyphs(byte[] font, int fontHeight, int glyphSize, bool isExtended = false)
        {
            var collectedGlyphs = new List<Glyph>();
            var size = font.Length / glyphSize;
            for (var i = 0; i < size; ++i)
            {
                var glyph = new byte[glyphSize ];
                Array.Copy(font, i * glyphSize, glyph, 0, glyphSize);
                var addGlyph = GetGlyph(glyph);
                if (addGlyph == null)
                {
                    Add(0, glyph, isExtended);
                    // Re-fetching returns the stored instance that Add created.
                    addGlyph = GetGlyph(glyph);
                }

                collectedGlyphs.Add(addGlyph);
            }

            return collectedGlyphs;
        }

        public static void RemoveDuplicates()
        {
            glyphManager.RemoveDuplicates();
        }
    }
}
