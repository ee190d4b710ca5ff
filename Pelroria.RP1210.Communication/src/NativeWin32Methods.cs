using System;
using System.Runtime.InteropServices;

namespace Pelroria.RP1210.Communication
{
    /// <summary>
    /// The kernel32 functions used to load a vendor's library and look up its exports.
    /// </summary>
    internal static class NativeWin32Methods
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr LoadLibraryW(string lpFileName);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);

        [DllImport("kernel32.dll")]
        public static extern int FreeLibrary(IntPtr hModule);

        [DllImport("kernel32.dll")]
        public static extern int GetLastError();
    }
}
