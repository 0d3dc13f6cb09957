using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using DiscUtils.Iso9660;
using SF3Patcher.Views;

namespace SF3Patcher
{
    public static class CDTools
    {
        // GF(2^8) times 2 and divide by 3 (polynomial 0x11D), and the EDC's CRC-32 table.
        static readonly byte[] times2 = new byte[256], by3 = new byte[256];
        static readonly uint[] edcTable = new uint[256];

        static CDTools()
        {
            for (int i = 0; i < 256; i++)
            {
                int j = (i << 1) ^ ((i & 0x80) != 0 ? 0x11D : 0);
                times2[i] = (byte)j;
                by3[i ^ j] = (byte)i;
                uint edc = (uint)i;
                for (int k = 0; k < 8; k++)
                {
                    edc = (edc >> 1) ^ ((edc & 1) != 0 ? 0xD8018001 : 0);
                }

                edcTable[i] = edc;
            }
        }

        /// <summary>
        /// Ready CD drives holding a console disc, with the header's product number and version.
        /// </summary>
        public static List<(DriveInfo, string, string)> GetDrives()
        {
            List<(DriveInfo, string, string)> drives = new();
            foreach (DriveInfo drive in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.CDRom && d.IsReady))
            {
                try
                {
                    using (CDDrive cd = CDDrive.Open(drive))
                    {
                        IPBin header = new(cd.ReadData(1));
                        if (header.HardwareTitle == "SEGA SEGASATURN")
                        {
                            drives.Add((drive, header.ProductNumber, header.Version));
                        }
                    }
                }
                catch (Exception)
                {
                    // A drive that can't be read is left out.
                }
            }

            return drives;
        }

        public static bool VersionKnown(string product, string version)
        {
            return VersionKnown(Directory.GetCurrentDirectory(), product, version);
        }

        /// <summary>
        /// True when a patch folder under root's Patches/ or Custom Mods/ has product/version/.
        /// </summary>
        internal static bool VersionKnown(string root, string product, string version)
        {
            return new[] { "Patches", "Custom Mods" }.Select(r => Path.Combine(root, r)).Where(Directory.Exists)
                .SelectMany(Directory.GetDirectories).Any(p => Directory.Exists(Path.Combine(p, product, version)));
        }

        public static List<byte[]> GenerateISO(DriveInfo drive, bool bin, List<ListBoxModel> patches)
        {
            using (CDDrive cd = CDDrive.Open(drive))
            {
                return GenerateISO(cd, bin, patches.Select(p => p.Path));
            }
        }

        /// <summary>
        /// Returns the data track (ending with 150 empty sectors) and the audio track. Each patch
        /// folder supplies files from product/, then product/version/; later files win.
        /// </summary>
        internal static List<byte[]> GenerateISO(CDDrive drive, bool bin, IEnumerable<string> patches)
        {
            // The primary volume descriptor in sector 16 holds the volume space size at 80.
            byte[] disc = drive.ReadData(17);
            disc = disc.Concat(drive.ReadData(BitConverter.ToInt32(disc, 16 * 2048 + 80) - 17)).ToArray();
            IPBin header = new(disc);

            Dictionary<string, string> files = new(StringComparer.OrdinalIgnoreCase);
            foreach (string dir in patches.SelectMany(p => new[] { Path.Combine(p, header.ProductNumber), Path.Combine(p, header.ProductNumber, header.Version) }).Where(Directory.Exists))
            {
                foreach (string file in Directory.GetFiles(dir))
                {
                    files[Path.GetFileName(file)] = file;
                }
            }

            using (MemoryStream source = new(disc), image = new())
            {
                CDReader reader = new(source, false);
                CDBuilder builder = new() { VolumeIdentifier = reader.VolumeLabel };
                List<string> names = new();
                foreach (string path in reader.GetFiles("", "*.*", SearchOption.AllDirectories))
                {
                    string name = path.Replace(";1", "").Split('\\').Last();
                    names.Add(name);
                    if (files.TryGetValue(name, out string file))
                    {
                        builder.AddFile(path, file);
                    }
                    else
                    {
                        builder.AddFile(path, reader.OpenFile(path, FileMode.Open));
                    }
                }

                foreach (KeyValuePair<string, string> file in files.Where(f => !names.Contains(f.Key, StringComparer.OrdinalIgnoreCase)))
                {
                    // Named with the version suffix the disc's own files carry.
                    builder.AddFile(file.Key + ";1", file.Value);
                }

                builder.Build(image);
                // The console boots from the disc's own system area.
                image.Position = 0;
                image.Write(disc, 0, 16 * 2048);
                image.SetLength(image.Length + 150 * 2048);
                byte[] data = bin ? ToRaw(image.ToArray()) : image.ToArray();
                return new List<byte[]> { data, drive.ReadAudio() };
            }
        }

        /// <summary>
        /// ECMA-130 Mode 1: sync, header (BCD minute, second, frame of sector+150, mode 1), user
        /// data, EDC, 8 zeros, P and Q parity.
        /// </summary>
        static byte[] ToRaw(byte[] data)
        {
            byte[] raw = new byte[data.Length / 2048 * 2352];
            for (int sector = 0; sector < data.Length / 2048; sector++)
            {
                int o = sector * 2352;
                for (int i = 1; i < 11; i++)
                {
                    raw[o + i] = 0xFF;
                }

                uint msf = CDDrive.SectorToAddress(sector + 150);
                raw[o + 12] = Bcd(msf >> 16);
                raw[o + 13] = Bcd(msf >> 8);
                raw[o + 14] = Bcd(msf);
                raw[o + 15] = 1;
                Array.Copy(data, sector * 2048, raw, o + 16, 2048);
                uint edc = 0;
                for (int i = 0; i < 2064; i++)
                {
                    edc = (edc >> 8) ^ edcTable[(edc ^ raw[o + i]) & 0xFF];
                }

                for (int i = 0; i < 4; i++)
                {
                    raw[o + 2064 + i] = (byte)(edc >> 8 * i);
                }

                Parity(raw, o, 86, 24, 2, 86, 0x81C);
                Parity(raw, o, 52, 43, 86, 88, 0x8C8);
            }

            return raw;
        }

        static byte Bcd(uint value)
        {
            value &= 0xFF;
            return (byte)(value / 10 << 4 | value % 10);
        }

        /// <summary>
        /// Reed-Solomon parity over the bytes from the header on: each of the vectors (columns for
        /// P, diagonals for Q) gets two parity bytes, written majors apart at dest.
        /// </summary>
        static void Parity(byte[] raw, int o, int majors, int minors, int majorStep, int minorStep, int dest)
        {
            int size = majors * minors;
            for (int major = 0; major < majors; major++)
            {
                int index = (major >> 1) * majorStep + (major & 1);
                byte a = 0, b = 0;
                for (int minor = 0; minor < minors; minor++)
                {
                    byte value = raw[o + 12 + index];
                    index = (index + minorStep) % size;
                    a = times2[a ^ value];
                    b ^= value;
                }

                a = by3[times2[a] ^ b];
                raw[o + dest + major] = a;
                raw[o + dest + major + majors] = (byte)(a ^ b);
            }
        }
    }
}
