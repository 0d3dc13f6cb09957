/*
 * Sequential-layout struct that an ioctl call fills with a disk's heads, sectors, cylinders and
 * start value.
 */
using System.Runtime.InteropServices;

namespace SF3Patcher
{
    [StructLayout(LayoutKind.Sequential)]
    public struct hd_geometry
    {
        public byte heads;
        public byte sectors;
        public ushort cylinders;
        public ulong start;
    }
}
