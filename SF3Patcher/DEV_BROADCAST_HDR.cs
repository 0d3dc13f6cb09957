using System.Runtime.InteropServices;

namespace SF3Patcher
{
    /// <summary>
    /// http://msdn.microsoft.com/library/default.asp?url=/library/en-us/wcecomm/html/wce50lrfdevbroadcastheader.asp
    /// typedef struct _DEV_BROADCAST_HDR {
    ///   DWORD dbch_size;
    ///   DWORD dbch_devicetype;
    ///   DWORD dbch_reserved;
    /// } DEV_BROADCAST_HDR, *PDEV_BROADCAST_HDR;
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct DEV_BROADCAST_HDR
    {
        /// <summary>
        /// Holds the size of the whole enclosing structure, not just this header. Check it before
        /// reading past the header.
        /// </summary>
        public uint dbch_size;
        /// <summary>
        /// The enum is backed by uint so the field keeps the 4-byte DWORD layout.
        /// </summary>
        public DeviceType dbch_devicetype;
        /// <summary>
        /// Kept only so the managed layout matches the 12-byte native header.
        /// </summary>
        private readonly uint dbch_reserved;
    }

    internal enum DeviceType : uint
    {
        /// <summary>
        /// OEM- or IHV-defined device type.
        /// </summary>
        DBT_DEVTYP_OEM = 0,

        /// <summary>
        /// Devnode type.
        /// </summary>
        DBT_DEVTYP_DEVNODE = 1,

        /// <summary>
        /// Logical volume type.
        /// </summary>
        DBT_DEVTYP_VOLUME = 2,

        /// <summary>
        /// This is a serial or parallel port type.
        /// </summary>
        DBT_DEVTYP_PORT = 3,

        /// <summary>
        /// This is a network resource type.
        /// </summary>
        DBT_DEVTYP_NET = 4,
    }

    /// <summary>
    /// Backed by ushort to match the WORD dbcv_flags field of DEV_BROADCAST_VOLUME.
    /// </summary>
    internal enum VolumeChangeFlags : ushort
    {
        /// <summary>
        /// Change affects media in drive. If not set, change affects physical device or drive.
        /// </summary>
        DBTF_MEDIA = 0x0001,

        /// <summary>
        /// Indicated network volume.
        /// </summary>
        DBTF_NET = 0x0002,
    }
}
