// STAND-IN: macOS's libSystem, which CMacMethods binds, answered by this machine's libc (the same
// POSIX calls: open, read, close, ...).
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace FormsPlatform
{
    public static class LibSystem
    {
        static bool installed;

        /// <summary>
        /// Points the assembly's libSystem imports at libc; once per process.
        /// </summary>
        public static void UseLibc(Assembly assembly)
        {
            lock (typeof(LibSystem))
            {
                if (installed) return;
                installed = true;
                NativeLibrary.SetDllImportResolver(assembly, (name, from, path) =>
                    name == "libSystem.B.dylib" ? NativeLibrary.Load("libc.so.6") : IntPtr.Zero);
            }
        }
    }
}
