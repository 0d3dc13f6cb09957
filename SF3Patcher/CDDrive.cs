using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

using Microsoft.Win32.SafeHandles;

namespace SF3Patcher
{
    /// <summary>
    /// Reads a disc's data track (2048-byte sectors, from sector 0 on) and its audio track
    /// (2352-byte sectors). Windows reads the drive's volume; other systems read device nodes.
    /// </summary>
    public class CDDrive : IDisposable
    {
        readonly bool windows;
        readonly SafeFileHandle data, audio;
        long position;

        CDDrive(SafeFileHandle drive)
        {
            windows = true;
            data = drive;
        }

        /// <summary>
        /// A null audio node gives an empty audio track.
        /// </summary>
        internal CDDrive(string dataNode, string audioNode)
        {
            data = CMacMethods.CreateFile(dataNode, 0, 0);
            audio = audioNode == null ? null : CMacMethods.CreateFile(audioNode, 0, 0);
        }

        internal static CDDrive Open(DriveInfo drive)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                return new CDDrive(CMethods.CreateFile(@"\\.\" + drive.Name.TrimEnd('\\'), FileAccess.Read, FileShare.ReadWrite, IntPtr.Zero, FileMode.Open, 0, IntPtr.Zero));
            }

            using (Process mount = Process.Start(new ProcessStartInfo("mount") { RedirectStandardOutput = true, UseShellExecute = false }))
            {
                (string dataNode, string audioNode) = Nodes(mount.StandardOutput.ReadToEnd().Split('\n'), drive.Name);
                return new CDDrive(dataNode, audioNode);
            }
        }

        /// <summary>
        /// Finds the device mounted at mountPoint. macOS shows a mixed-mode disc's tracks as
        /// partitions: /dev/disk2s1 gives /dev/rdisk2s1 (data) and /dev/rdisk2s2 (audio). Any other
        /// device is the data node itself, with no audio node.
        /// </summary>
        internal static (string data, string audio) Nodes(IEnumerable<string> mountLines, string mountPoint)
        {
            string device = mountLines.Select(l => Regex.Match(l, @"^(\S+) on (.+?)(?: type \S+)? \("))
                .First(m => m.Success && m.Groups[2].Value == mountPoint).Groups[1].Value;
            Match disk = Regex.Match(device, @"^/dev/(disk\d+s)\d+$");
            return disk.Success ? ("/dev/r" + device.Substring(5), "/dev/r" + disk.Groups[1].Value + "2") : (device, null);
        }

        /// <summary>
        /// 75 frames a second, no offset: 10000 gives 02:13:25 as 0x020D19.
        /// </summary>
        public static uint SectorToAddress(int sector)
        {
            return (uint)(sector / 4500 << 16 | sector / 75 % 60 << 8 | sector % 75);
        }

        /// <summary>
        /// Reads the next count sectors of the data track.
        /// </summary>
        internal byte[] ReadData(int count)
        {
            byte[] result = new byte[count * 2048], buffer = new byte[32 * 2048];
            for (int done = 0; done < result.Length;)
            {
                int read = Read(buffer, Math.Min(buffer.Length, result.Length - done));
                if (read <= 0)
                {
                    throw new IOException("Unable to read the disc.");
                }

                Array.Copy(buffer, 0, result, done, read);
                done += read;
                position += read;
            }

            return result;
        }

        int Read(byte[] buffer, int count)
        {
            if (!windows)
            {
                return (int)CMacMethods.ReadFile(data.DangerousGetHandle(), buffer, (uint)count);
            }

            int high = (int)(position >> 32);
            CMethods.SetFilePointer(data.DangerousGetHandle(), (int)position, ref high, 0);
            return CMethods.ReadFile(data.DangerousGetHandle(), buffer, (uint)count, out uint read, IntPtr.Zero) ? (int)read : -1;
        }

        /// <summary>
        /// Windows reads from track 2's start to the lead-out, 20 raw sectors a call.
        /// </summary>
        internal byte[] ReadAudio()
        {
            byte[] buffer = new byte[20 * 2352];
            using (MemoryStream track = new())
            {
                if (windows)
                {
                    byte[] toc = new byte[804];
                    CMethods.DeviceIoControl(data.DangerousGetHandle(), 0x24000, null, 0, toc, (uint)toc.Length, out _, IntPtr.Zero);
                    // The lead-out follows the last track's entry.
                    int end = Lba(toc, toc[3] - toc[2] + 1);
                    for (int sector = Lba(toc, 1); sector < end; sector += 20)
                    {
                        // RAW_READ_INFO: disc offset in 2048-byte units, sector count, track mode CDDA.
                        int count = Math.Min(20, end - sector);
                        byte[] info = new byte[16];
                        BitConverter.GetBytes((long)sector * 2048).CopyTo(info, 0);
                        BitConverter.GetBytes(count).CopyTo(info, 8);
                        BitConverter.GetBytes(2).CopyTo(info, 12);
                        CMethods.DeviceIoControl(data.DangerousGetHandle(), 0x2403E, info, (uint)info.Length, buffer, (uint)(count * 2352), out uint read, IntPtr.Zero);
                        track.Write(buffer, 0, (int)read);
                    }
                }
                else if (audio != null)
                {
                    int read;
                    while ((read = (int)CMacMethods.ReadFile(audio.DangerousGetHandle(), buffer, (uint)buffer.Length)) > 0)
                    {
                        track.Write(buffer, 0, read);
                    }
                }

                return track.ToArray();
            }
        }

        /// <summary>
        /// A TOC entry's address is the absolute minute, second and frame, 150 ahead of the sector.
        /// </summary>
        static int Lba(byte[] toc, int entry)
        {
            return (toc[entry * 8 + 9] * 60 + toc[entry * 8 + 10]) * 75 + toc[entry * 8 + 11] - 150;
        }

        public void Dispose()
        {
            foreach (SafeFileHandle handle in new[] { data, audio }.Where(h => h != null))
            {
                if (windows)
                {
                    CMethods.CloseHandle(handle.DangerousGetHandle());
                }
                else
                {
                    CMacMethods.CloseHandle(handle.DangerousGetHandle());
                }

                handle.SetHandleAsInvalid();
            }
        }
    }
}
