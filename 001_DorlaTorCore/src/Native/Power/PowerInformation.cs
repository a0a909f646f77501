/*
 * Queries the system power capabilities through CallNtPowerInformation and logs the AoAc and
 * AoAcConnectivitySupported flags. GetSystemPowerCapabilities allocates an unmanaged buffer sized
 * to the marshalled struct, lets the native call fill it, copies it back and frees it.
 * LogPowerCapabilities wraps that call so any failure only logs a warning.
 */
using NLog;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using DorlaTor.Core.Extensions;

using static DorlaTor.Core.Native.Power.NativeMethods;

namespace DorlaTor.Core.Native.Power
{
    public static class PowerInformation
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Catches every exception, so calling this during startup cannot abort the caller.
        /// </summary>
        public static void LogPowerCapabilities()
        {
            try
            {
                var capabilities = GetSystemPowerCapabilities();
                _logger.Info($"SYSTEM_POWER_CAPABILITIES: AoAc={capabilities.AoAc}, AoAcConnectivitySupported={capabilities.AoAcConnectivitySupported}");
            }
            catch(Exception ex)
            {
                _logger.Warn(ex, "Failed to retrieve system power capabilities, cannot log the information");
            }
        }

        private static SYSTEM_POWER_CAPABILITIES GetSystemPowerCapabilities()
        {
            int size = Marshal.SizeOf<SYSTEM_POWER_CAPABILITIES>();

            IntPtr structPtr = Marshal.AllocHGlobal(size);

            if (structPtr == IntPtr.Zero)
            {
                throw new OutOfMemoryException("Failed to allocate unmanaged memory for SYSTEM_POWER_CAPABILITIES");
            }

            try
            {
                // This level takes no input, so a zero pointer with length zero is passed. The
                // output length is the 76-byte marshalled size.
                uint apiResult = CallNtPowerInformation(PowerInformationLevel.SystemPowerCapabilities, IntPtr.Zero, 0, structPtr, (uint)size);
                bool success = (apiResult == (uint)SystemErrorCodes.ERROR_SUCCESS);

                if (!success)
                {
                    _logger.Warn($"CallNtPowerInformation failed with status: {apiResult}");
                    throw new Win32Exception((int)apiResult, $"CallNtPowerInformation failed");
                }

                // Copies the native bytes into a managed struct before the finally block frees the
                // buffer, so the returned value does not refer to structPtr.
                return Marshal.PtrToStructure<SYSTEM_POWER_CAPABILITIES>(structPtr);
            }
            finally
            {
                Marshal.FreeHGlobal(structPtr);
            }
        }
    }
}
