/*
 * Loads the native WFP module library and resolves its exported GetWfpModuleInstance function as a
 * stdcall delegate. Each call of that delegate is turned into a managed IWfpModule wrapper. The
 * function pointer, delegate and library handle are static state guarded by one lock, and a
 * nonzero function pointer marks the class as initialized. GetModuleInstance returns null until
 * Init succeeds; UnInit unloads the library and clears the state so Init can run again.
 */
using NLog;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Misc;

namespace DorlaTor.Core.WfpModuleApi
{
    internal static class WfpApiImports
    {
        private static readonly NLog.Logger _logger = NLog.LogManager.GetLogger("wfp");

        private static readonly object _syncObject = new object();
        private static IntPtr _getWfpModuleFunctionPointer = IntPtr.Zero;
        private static GetWfpModuleInstanceDelegate _getWfpModuleInstanceFunction;
        private static DynamicLibraryHelper _wfpModuleLibrary;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I4)]
        private delegate int GetWfpModuleInstanceDelegate(
            ref IntPtr moduleInstance
        );

        /// <summary>
        /// Returns false when already initialized, when loading the library throws (logged), or
        /// when the export is missing. In the last case the library is unloaded again, so no
        /// half-initialized state remains. Only an empty name selects the default path; null is
        /// passed on as given.
        /// </summary>
        public static bool Init(string wfpModuleFileName = "")
        {
            lock (_syncObject)
            {
                if (_getWfpModuleFunctionPointer != IntPtr.Zero)
                {
                    // Already initialized.
                    return false;
                }
                try
                {
                    if (wfpModuleFileName == string.Empty)
                        wfpModuleFileName = WfpApiConstants.WfpModuleLibraryFileName;
                    _wfpModuleLibrary = new DynamicLibraryHelper(wfpModuleFileName);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                    return false;
                }
                _getWfpModuleFunctionPointer =
                    _wfpModuleLibrary.GetProcAddress("GetWfpModuleInstance");
                if (_getWfpModuleFunctionPointer == IntPtr.Zero)
                {
                    _wfpModuleLibrary.UnloadLibrary();
                    _wfpModuleLibrary = null;
                    return false;
                }
                _getWfpModuleInstanceFunction = Marshal.GetDelegateForFunctionPointer<GetWfpModuleInstanceDelegate>(
                    _getWfpModuleFunctionPointer);
                return true;
            }
        }

        public static void UnInit()
        {
            lock (_syncObject)
            {
                if (_getWfpModuleFunctionPointer != IntPtr.Zero)
                {
                    _getWfpModuleFunctionPointer = IntPtr.Zero;
                    _getWfpModuleInstanceFunction = null;
                    _wfpModuleLibrary.UnloadLibrary();
                    _wfpModuleLibrary = null;
                }
            }
        }

        public static IWfpModule GetModuleInstance()
        {
            IWfpModule instance = null;
            lock (_syncObject)
            {
                if (_getWfpModuleInstanceFunction != null)
                {
                    // On success the native function writes the instance's interface pointer into
                    // this variable.
                    IntPtr pUnk = new IntPtr(0);
                    int hr = _getWfpModuleInstanceFunction(ref pUnk);
                    /*
                     * If failed create error object
                     */
                    if (!COMHelper.SUCCEEDED(hr))
                    {
                        _logger.Warn($"GetWfpmoduleInstance call failed. hResult = {hr}");
                        // The failing HRESULT becomes the COMException's error code, so callers
                        // can compare it with the WfpApiConstants codes.
                        throw new COMException($"GetWfpModuleInstance failed. hResult = {hr}", hr);
                    }

                    /*
                     * Get managed object RCW from IUnknown
                     */
                    instance = (IWfpModule)Marshal.GetTypedObjectForIUnknown(pUnk, typeof(IWfpModule));
                }
            }

            // Null here means Init has not run, or UnInit has since cleared the delegate.
            return instance;
        }
    }
}
