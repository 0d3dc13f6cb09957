/*
 * Declares P/Invoke bindings into the macOS system C library for opening, reading, controlling and
 * closing files and devices, and for changing file mode and owner. Each entry maps a POSIX
 * function to a Windows-style name. SetLastError = true lets callers read errno through
 * Marshal.GetLastWin32Error after a failed call.
 */
using System.Runtime.InteropServices;

using Microsoft.Win32.SafeHandles;

namespace SF3Patcher
{
    internal static class CMacMethods
    {
        /// <summary>
        /// Takes a raw descriptor and returns 0 on success or -1 on failure.
        /// </summary>
        [DllImport("libSystem.B.dylib", EntryPoint = "close", SetLastError = true)]
        public static extern int CloseHandle(System.IntPtr hObject);

        [DllImport("libSystem.B.dylib", EntryPoint = "read", SetLastError = true)]
        public static extern uint ReadFile(System.IntPtr hFile, byte[] buffer, uint BytesToRead);
        [DllImport("libSystem.B.dylib", EntryPoint = "fcntl", SetLastError = true)]
        public static extern bool FileControl(System.IntPtr hFile, uint flags, uint value);
        /// <summary>
        /// Takes a mode string such as "r" instead of the numeric flags that open takes, and returns
        /// a FILE stream pointer, not a descriptor.
        /// </summary>
        [DllImport("libSystem.B.dylib", EntryPoint = "fopen", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern System.IntPtr CreateFile2(string lpFileName, string access);
        /// <summary>
        /// Wraps the descriptor that open returns in a SafeFileHandle, so disposing the handle
        /// closes it; flags and mode are the raw open flags and permission bits.
        /// </summary>
        [DllImport("libSystem.B.dylib", EntryPoint = "open", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern SafeFileHandle CreateFile(string lpFileName, int flags, int mode);
        /// <summary>
        /// Fills the passed hd_geometry in place; flags carries the ioctl request code.
        /// </summary>
        [DllImport("libSystem.B.dylib", EntryPoint = "ioctl", SetLastError = true)]
        public static extern int IOCtl(System.IntPtr hObject, int flags, ref hd_geometry value);
        [DllImport("libSystem.B.dylib", EntryPoint = "chmod", SetLastError = true)]
        public static extern int CHMod(string path, int flags);
        /// <summary>
        /// Passing -1 as gid, the default, leaves the file's group unchanged under POSIX chown.
        /// </summary>
        [DllImport("libSystem.B.dylib", EntryPoint = "chown", SetLastError = true)]
        public static extern int CHOwn(string path, int uid, int gid = -1);
        /// <summary>
        /// Takes a user name and returns a pointer to its passwd record, or IntPtr.Zero if there is
        /// none.
        /// </summary>
        [DllImport("libSystem.B.dylib", EntryPoint = "getpwnam", SetLastError = true)]
        public static extern System.IntPtr PWNam(string path);
        [DllImport("libSystem.B.dylib", EntryPoint = "getuid", SetLastError = true)]
        public static extern int UId();
        [DllImport("libSystem.B.dylib", EntryPoint = "getgid", SetLastError = true)]
        public static extern int GId();
    }
}
