/*
 * Constants shared with the native WFP module: rule action codes, address family values, buffer
 * size limits, and HRESULTs. COMHelper builds each HRESULT from WFP_API_FACILITY and a small code,
 * with separate helpers for the success and error kinds. IsWfpApiHRESULT tells these HRESULTs
 * apart from others by facility alone. WfpModuleLibraryFileName derives the module DLL path from
 * the running executable.
 */
using DorlaTor.Core.Extensions;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;

namespace DorlaTor.Core.WfpModuleApi
{
    internal static class WfpApiConstants
    {
        public const UInt16 WFP_RULE_ACTION_ALLOW = 0;
        public const UInt16 WFP_RULE_ACTION_BLOCK = 1;

        public const UInt32 ADDRESS_FAMILY_UNSPEC = 0;
        /// <summary>
        /// 2 and 23 are the Windows AF_INET and AF_INET6 values.
        /// </summary>
        public const UInt32 ADDRESS_FAMILY_IP = 2;
        public const UInt32 ADDRESS_FAMILY_IP6 = 23;

        public const int WFP_API_IP_SIZE_MAX = 16;

        public const int WFP_API_RULE_DISPLAY_NAME_LENGTH_MAX = 256;

        public const int WFP_API_MAX_PATH = 260;

        public const int WFP_API_FACILITY = 8888;

        /// <summary>
        /// These are expression-bodied properties, not constants, so each read recomputes the
        /// HRESULT through COMHelper. They cannot be used where a compile-time constant is
        /// required, such as switch case labels.
        /// </summary>
        public static int WFP_API_S_OK => WFP_API_SUCCESS(0);
        public static int WFP_API_S_CANCELLED => WFP_API_SUCCESS(1);

        public static int WFP_API_E_FAIL => WFP_API_ERROR(0);
        public static int WFP_API_E_NOT_IMPLEMENTED => WFP_API_ERROR(1);
        public static int WFP_API_E_INVALID_PARAMETER => WFP_API_ERROR(2);
        public static int WFP_API_E_ALREADY_INITIALIZED => WFP_API_ERROR(3);
        public static int WFP_API_E_NOT_INITIALIZED => WFP_API_ERROR(4);
        public static int WFP_API_E_NO_ENGINE_HANDLE => WFP_API_ERROR(5);
        public static int WFP_API_E_INIT_FAILED => WFP_API_ERROR(6);
        public static int WFP_API_E_BFE_API_FAILED => WFP_API_ERROR(7);
        public static int WFP_API_E_BAD_STATE => WFP_API_ERROR(8);
        public static int WFP_API_E_RULE_PROCESSING_FAILED => WFP_API_ERROR(9);
        public static int WFP_API_E_FAILED_TO_CREATE_GUID => WFP_API_ERROR(10);


        private static int WFP_API_SUCCESS(int code) { return COMHelper.Make_S_HRESULT(WFP_API_FACILITY, code); }
        private static int WFP_API_ERROR(int code) { return COMHelper.Make_E_HRESULT(WFP_API_FACILITY, code); }

        public static bool IsWfpApiHRESULT(int hResult)
        {
            // Only the facility field is compared, so success and error codes both match.
            return COMHelper.HRESULT_FACILITY(hResult) == WFP_API_FACILITY;
        }

        public static string WfpModuleLibraryFileName
        {
            get
            {
                var name = DorlaTorProcess.ExeName;
                // Example: an ExeName of Foo.Service becomes Foo, then Foo.WfpModule.dll inside
                // ExeDir; the removal ignores case and strips every occurrence.
                name = name.Replace(".Service", string.Empty, StringComparison.OrdinalIgnoreCase);
                name += ".WfpModule.dll";
                return Path.Combine(DorlaTorProcess.ExeDir, name);
            }
        }
    }
}
