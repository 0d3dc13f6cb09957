/*
 * Declares P/Invoke bindings into kernel32.dll so the patcher can open a file or device on
 * Windows, position within it, read raw bytes, send device control codes and close the handle.
 * CreateFile's .NET enum arguments are marshalled as 32-bit unsigned values to match the DWORD
 * parameters.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

using Microsoft.Win32.SafeHandles;

namespace SF3Patcher
{
    internal static class CMethods
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern int CloseHandle(System.IntPtr hObject);

        /// <summary>
        /// Moves the file pointer by an offset split into a low int and a high part passed by
        /// reference, which receives the high half of the new position; dwMoveMethod picks the
        /// starting point.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern uint SetFilePointer(
            [In] System.IntPtr hFile,
            [In] int lDistanceToMove,
            [In, Out] ref int lpDistanceToMoveHigh,
            [In] uint dwMoveMethod);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool ReadFile(System.IntPtr hFile, byte[] buffer, uint BytesToRead, out uint BytesRead, System.IntPtr Overlapped);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern SafeFileHandle CreateFile(
            string lpFileName,
            [MarshalAs(UnmanagedType.U4)] FileAccess dwDesiredAccess,
            [MarshalAs(UnmanagedType.U4)] FileShare dwShareMode,
            IntPtr lpSecurityAttributes,
            [MarshalAs(UnmanagedType.U4)] FileMode dwCreationDisposition,
            [MarshalAs(UnmanagedType.U4)] FileAttributes dwFlagsAndAttributes,
            IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool DeviceIoControl(System.IntPtr hDevice, uint dwIoControlCode, byte[] lpInBuffer, uint nInBufferSize, byte[] lpOutBuffer, uint nOutBufferSize, out uint lpBytesReturned, System.IntPtr lpOverlapped);
    }
}
