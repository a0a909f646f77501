/*
 * Declares kernel32 entry points that load a DLL by wide-character path, look up an exported
 * function address by ANSI name and release the module. Each sets the last Win32 error, so a
 * failure can be read with Marshal.GetLastWin32Error right after the call.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using NLog;

namespace DorlaTor.Core.Native.DllLoader
{
    public class NativeMethods
    {
        [DllImport("kernel32.dll", EntryPoint = "LoadLibraryW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr LoadLibrary([In, MarshalAs(UnmanagedType.LPWStr)] string fileName);

        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        public static extern bool FreeLibrary([In] IntPtr libraryHandle);

        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        public static extern IntPtr GetProcAddress(
            [In] IntPtr libraryHandle,
            [MarshalAs(UnmanagedType.LPStr)][In] string procName);
    }
}
