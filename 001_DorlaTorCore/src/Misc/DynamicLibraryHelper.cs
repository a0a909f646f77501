/*
 * Wraps one native library for the lifetime of the object. The constructor loads the file and
 * keeps its handle, GetProcAddress looks up exported functions against that handle, and
 * UnloadLibrary frees it. The handle field is shared by all three, so lookups only make sense
 * between construction and UnloadLibrary.
 */
using System;
using System.Runtime.InteropServices;
using NLog;
using System.ComponentModel;
using DorlaTor.Core.Native.DllLoader;


namespace DorlaTor.Core.Misc
{
    public class DynamicLibraryHelper
    {
        private IntPtr _libraryHandle = new IntPtr(0);
        private string _libraryFileName = string.Empty;

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();


        public DynamicLibraryHelper(string libraryFileName)
        {
            if (libraryFileName == null)
                throw new ArgumentNullException("libraryFileName");
            if (libraryFileName == string.Empty)
                throw new System.ArgumentException("Invalid library file name supplied");

            _libraryFileName = libraryFileName;
            // A zero handle means the load failed. The last Win32 error is read straight away and
            // put into the thrown exception.
            _libraryHandle = NativeMethods.LoadLibrary(libraryFileName);
            if (_libraryHandle == IntPtr.Zero)
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Failed to load " + libraryFileName);
        }


        public IntPtr GetProcAddress(string functionName)
        {
            // Null and empty names are logged and answered with IntPtr.Zero instead of being
            // thrown, so callers must check the result for zero in every failure case, lookup
            // misses included.
            if (functionName == null)
            {
                _logger.Warn("Invalid function name supplied (null)");
                return IntPtr.Zero;
            }
            if (functionName == string.Empty)
            {
                _logger.Warn("Invalid function name supplied (empty)");
                return IntPtr.Zero;
            }
            var procAddress = NativeMethods.GetProcAddress(_libraryHandle, functionName);
            if (procAddress == IntPtr.Zero)
            {
                _logger.Error($"GetProcAddress({_libraryHandle}, {functionName}) returned NULL, LastError: {Marshal.GetLastWin32Error()}");
            }
            return procAddress;
        }


        public void UnloadLibrary()
        {
            // A failed free is only logged, and the handle field keeps its value either way.
            if (!NativeMethods.FreeLibrary(_libraryHandle))
                _logger.Warn("Failed to unload " + _libraryFileName);
        }
    }
}
