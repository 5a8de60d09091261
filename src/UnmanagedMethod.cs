using System;
using System.Runtime.InteropServices;

namespace Intel.My.Bootstrapper.UX
{
    /// <summary>
    /// kernel32 calls for loading a native library and finding its exports.
    /// </summary>
    static class UnmanagedMethod
    {
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true)]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string procName);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool FreeLibrary(IntPtr hModule);
    }
}
