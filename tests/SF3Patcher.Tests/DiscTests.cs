/*
 * Tests for the disc-handling code. They cover the Saturn IP header round trip, the
 * sector-to-address conversion, writing a cue sheet, the patch-folder lookup, parsing `mount`
 * output, and a whole GenerateISO run. That run builds a small ISO 9660 image with DiscUtils,
 * stamps the IP header onto it, and adds patch folders. It then reads the results back as a
 * 2048-byte ISO and as 2352-byte raw sectors. The helpers make files in fresh temp folders, so
 * tests share nothing on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DiscUtils.Iso9660;
using Xunit;

namespace SF3Patcher.Tests
{
    public class DiscTests
    {
        static IPBin Header()
        {
            // The 256 zero bytes are only a starting buffer. Each test field is set explicitly,
            // and ToArray produces a longer image, with area strings past offset 0xE00.
            return new IPBin(new byte[256]) { HardwareTitle = "SEGA SEGASATURN", ProductNumber = "T-1234", Version = "V1.001", CompatibleAreaSymbols = "JU", GameTitle = "TEST" };
        }

        static string Temp()
        {
            // A new GUID-named folder per call keeps tests from seeing each other's files. Nothing
            // removes it afterwards.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        }

        static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        static string Read(CDReader reader, string path)
        {
            using (StreamReader r = new(reader.OpenFile(path, FileMode.Open)))
            {
                return r.ReadToEnd();
            }
        }

        [Fact]
        public void IPBinRoundTrip()
        {
            byte[] raw = Header().ToArray();
            IPBin again = new(raw);
            Assert.Equal(("SEGA SEGASATURN", "T-1234", "V1.001", "JU", "TEST"), (again.HardwareTitle, again.ProductNumber, again.Version, again.CompatibleAreaSymbols, again.GameTitle));
            // These strings come from CompatibleAreaSymbols "JU": J writes the Japan line at 0xE04
            // and U writes the USA line at 0xE24.
            Assert.Equal("For JAPAN.", Encoding.ASCII.GetString(raw, 0xE04, 10));
            Assert.Equal("For USA and CANADA.", Encoding.ASCII.GetString(raw, 0xE24, 19));

            // The stack word at 0xE8 is binary: high bytes and a trailing 0x20 come back as they were.
            byte[] stack = { 0x06, 0x0F, 0xFF, 0x20 };
            stack.CopyTo(raw, 0xE8);
            Assert.Equal(stack, new IPBin(raw).ToArray().Skip(0xE8).Take(4));
        }

        [Fact]
        public void SectorToAddress()
        {
            // The result is packed minutes, seconds and frames at 75 frames per second, with no
            // lead-in added. 150 sectors is 2 s 0 frames, giving 0x000200. 10000 sectors is 133 s
            // 25 frames, which is 2:13:25, giving 0x02,0x0D,0x19 in binary, not BCD.
            Assert.Equal(0x000200u, CDDrive.SectorToAddress(150));
            Assert.Equal(0x020D19u, CDDrive.SectorToAddress(10000));
        }

        [Fact]
        public void CueSheetText()
        {
            CueSheet cue = new();
            Track data = new(1, DataType.MODE1_2352) { DataFile = new("game.bin", FileType.BINARY) };
            data.AddIndex(1, 0, 0, 0);
            Track audio = new(2, DataType.AUDIO);
            audio.AddIndex(0, 2, 11, 25);
            audio.AddIndex(1, 2, 13, 25);
            cue.AddTrack(data);
            cue.AddTrack(audio);
            string path = Path.Combine(Temp(), "game.cue");
            cue.SaveCue(path);
            // The FILE line is unindented, tracks are indented two spaces and indexes four. Track
            // numbers use two digits and index times are zero-padded mm:ss:ff.
            Assert.Equal(new[] { "FILE \"game.bin\" BINARY", "  TRACK 01 MODE1/2352", "    INDEX 01 00:00:00", "  TRACK 02 AUDIO", "    INDEX 00 02:11:25", "    INDEX 01 02:13:25" }, File.ReadAllLines(path));
        }

        [Fact]
        public void VersionKnown()
        {
            string root = Temp();
            // VersionKnown is true only once a "Custom Mods/<mod>/<product>/<version>" folder
            // exists under the root. The same product with another version stays unknown.
            Assert.False(CDTools.VersionKnown(root, "T-1234", "V1.001"));
            Directory.CreateDirectory(Path.Combine(root, "Custom Mods", "mod", "T-1234", "V1.001"));
            Assert.True(CDTools.VersionKnown(root, "T-1234", "V1.001"));
            Assert.False(CDTools.VersionKnown(root, "T-1234", "V1.002"));
        }

        [Fact]
        public void MountNodes()
        {
            string[] lines = { "/dev/disk1s1 on / (apfs, local)", "/dev/disk2s1 on /Volumes/MY DISC (cd9660, local, read-only)", "/dev/sr0 on /media/cd rom type iso9660 (ro,nosuid)" };
            // For a macOS-style "on <point> (" line, the disk node becomes its raw "r" form and a
            // second slice node is derived. The Linux-style "type" line yields only the device and
            // null. Mount points containing spaces must match whole.
            Assert.Equal(("/dev/rdisk2s1", "/dev/rdisk2s2"), CDDrive.Nodes(lines, "/Volumes/MY DISC"));
            Assert.Equal(("/dev/sr0", (string)null), CDDrive.Nodes(lines, "/media/cd rom"));
        }

        [Fact]
        public void GenerateISO()
        {
            FormsPlatform.LibSystem.UseLibc(typeof(CDTools).Assembly);
            string dir = Temp();
            CDBuilder builder = new() { VolumeIdentifier = "TESTDISC" };
            builder.AddFile("A.BIN", Encoding.ASCII.GetBytes("disc a"));
            builder.AddFile("B.BIN", Encoding.ASCII.GetBytes("disc b"));
            builder.AddFile(@"DIR\C.BIN", Encoding.ASCII.GetBytes("disc c"));
            MemoryStream built = new();
            builder.Build(built);
            byte[] disc = built.ToArray(), header = Header().ToArray();
            // The IP header overwrites the start of the ISO's system area, the first 16 sectors
            // that ISO 9660 leaves to the system.
            Array.Copy(header, disc, header.Length);
            // Three raw audio sectors of 2352 bytes, filled with a byte pattern so truncation or
            // reordering shows.
            byte[] audio = Enumerable.Range(0, 3 * 2352).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(Path.Combine(dir, "data"), disc);
            File.WriteAllBytes(Path.Combine(dir, "audio"), audio);
            // p2 comes later, so its a.bin wins; a version file wins over its product file.
            Write(Path.Combine(dir, "p1", "T-1234", "A.BIN"), "p1 a");
            Write(Path.Combine(dir, "p1", "T-1234", "B.BIN"), "p1 b");
            Write(Path.Combine(dir, "p1", "T-1234", "V1.001", "B.BIN"), "p1 version b");
            Write(Path.Combine(dir, "p1", "T-1234", "NEW.BIN"), "p1 new");
            Write(Path.Combine(dir, "p2", "T-1234", "a.bin"), "p2 a");
            List<string> patches = new() { Path.Combine(dir, "p1"), Path.Combine(dir, "p2") };

            List<byte[]> iso, bin;
            using (CDDrive drive = new(Path.Combine(dir, "data"), Path.Combine(dir, "audio")))
            {
                // false asks for 2048-byte ISO sectors, while the second run's true asks for
                // 2352-byte raw sectors. That second run has no audio file.
                iso = CDTools.GenerateISO(drive, false, patches);
            }

            using (CDDrive drive = new(Path.Combine(dir, "data"), null))
            {
                bin = CDTools.GenerateISO(drive, true, patches);
            }

            // The audio track is passed through unchanged. Without an audio file, the second list
            // entry is empty rather than missing.
            Assert.Equal(audio, iso[1]);
            Assert.Empty(bin[1]);
            // The system area, including the stamped header, is carried over byte for byte. The
            // generated image ends with 150 zero-filled sectors.
            Assert.Equal(disc.Take(16 * 2048), iso[0].Take(16 * 2048));
            Assert.All(iso[0].Skip(iso[0].Length - 150 * 2048), b => Assert.Equal(0, b));
            CDReader reader = new(new MemoryStream(iso[0]), false);
            Assert.Equal("TESTDISC", reader.VolumeLabel);
            // Patch file names match case-insensitively, so p2's lowercase a.bin replaces A.BIN.
            // DIR\C.BIN has no patch and keeps its disc content, and NEW.BIN is added to the
            // image.
            Assert.Equal(new[] { "p2 a", "p1 version b", "disc c", "p1 new" }, new[] { "A.BIN", "B.BIN", @"DIR\C.BIN", "NEW.BIN" }.Select(f => Read(reader, f)));

            // .bin: sector 0 holds the header; sector 16 has sync, header 00:02:16 mode 1 and its EDC.
            Assert.Equal(iso[0].Length / 2048 * 2352, bin[0].Length);
            // Each raw sector has 16 bytes of sync and header before its 2048 data bytes, so
            // sector 0's data starts at offset 16.
            Assert.Equal(disc.Take(2048), bin[0].Skip(16).Take(2048));
            byte[] sector = bin[0].Skip(16 * 2352).Take(2352).ToArray();
            // The header address is sector 16 plus 150, which is 166 sectors, or 2 s 16 frames. It
            // is written as BCD 0x02,0x16, then mode 1.
            Assert.Equal(new byte[] { 0, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 0, 0, 2, 0x16, 1, 1, 67, 68, 48, 48, 49 }, sector.Take(22));
            uint edc = 0;
            foreach (byte b in sector.Take(2064))
            {
                edc ^= b;
                for (int k = 0; k < 8; k++)
                {
                    // The EDC is a reflected CRC, computed bit by bit over the 2064 bytes of sync,
                    // header and data. It is stored little-endian right after them.
                    edc = (edc >> 1) ^ (0xD8018001 * (edc & 1));
                }
            }

            Assert.Equal(edc, BitConverter.ToUInt32(sector, 2064));
        }
    }
}
