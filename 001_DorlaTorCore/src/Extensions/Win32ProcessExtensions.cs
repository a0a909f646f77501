/*
 * Finds which account owns a process by reading the user SID from its access token. OwnerSid opens
 * the process token for query, and ProcessTokenToSid reads the token's user entry into a native
 * buffer and copies out the SID. Failures end in NullSid rather than an exception, and IsNullSid
 * lets callers detect them.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using NLog;

namespace DorlaTor.Core.Extensions
{
    public static class Win32ProcessExtensions
    {
        public static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Fallback value for every failed lookup; its string form is S-1-0-0.
        /// </summary>
        public static readonly SecurityIdentifier NullSid = new SecurityIdentifier(WellKnownSidType.NullSid, null);

        public const int TOKEN_QUERY = 0x00000008;

        #region Structs

        [StructLayout(LayoutKind.Sequential)]
        private struct SID_AND_ATTRIBUTES
        {
            public IntPtr Sid;
            public int Attributes;
        }

        private enum TOKEN_INFORMATION_CLASS
        {
            TokenUser = 1,
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct TOKEN_USER
        {
            public SID_AND_ATTRIBUTES User;
        }
        #endregion

        #region Win32
        [DllImport("advapi32")]
        static extern bool OpenProcessToken(IntPtr ProcessHandle, int DesiredAccess, ref IntPtr TokenHandle);
        [DllImport("advapi32", CharSet = CharSet.Auto)]
        static extern bool GetTokenInformation(IntPtr hToken, TOKEN_INFORMATION_CLASS tokenInfoClass, IntPtr TokenInformation, int tokeInfoLength, ref int reqLength);
        [DllImport("kernel32")]
        static extern bool CloseHandle(IntPtr handle);
        #endregion

        /// <summary>
        /// The token handle is closed only when it was opened, and a failed open leaves sid as
        /// NullSid.
        /// </summary>
        static bool TryGetSidByProcessHandle(IntPtr processHandle, out SecurityIdentifier sid)
        {
            IntPtr tokenHandle = IntPtr.Zero;
            var success = false;

            sid = NullSid;

            try
            {
                if (OpenProcessToken(processHandle, TOKEN_QUERY, ref tokenHandle))
                {
                    success = ProcessTokenToSid(tokenHandle, out sid);
                    CloseHandle(tokenHandle);
                }

                return success;
            }
            catch (Exception ex)
            {
                Logger.Trace(ex);
                return false;
            }
        }

        /// <summary>
        /// A 256-byte buffer is passed in a single call. If the user entry needs more room,
        /// GetTokenInformation fails and the result is false with NullSid.
        /// </summary>
        public static bool ProcessTokenToSid(IntPtr token, out SecurityIdentifier sid)
        {
            TOKEN_USER tokenUser;
            const int bufLength = 256;
            IntPtr tokenInformation = Marshal.AllocHGlobal(bufLength);
            sid = NullSid;

            try
            {
                var dwLength = bufLength;

                if (!GetTokenInformation(token,
                    TOKEN_INFORMATION_CLASS.TokenUser,
                    tokenInformation, dwLength,
                    ref dwLength))
                    return false;

                tokenUser =
                    (TOKEN_USER)
                    Marshal.PtrToStructure(tokenInformation, typeof(TOKEN_USER));

                // The SID is copied into a managed object here, before the finally block frees the
                // buffer that the Sid pointer refers to.
                sid = new SecurityIdentifier(tokenUser.User.Sid);
                return true;
            }
            catch (Exception ex)
            {

                Logger.Trace(ex);
                sid = NullSid;
                return false;

            }
            finally
            {
                Marshal.FreeHGlobal(tokenInformation);
            }
        }

        /// <summary>
        /// process.Handle is read outside any try, so an exception from it reaches the caller,
        /// while lookup failures only return NullSid.
        /// </summary>
        public static SecurityIdentifier OwnerSid(this Process process)
        {
            SecurityIdentifier sid;
            TryGetSidByProcessHandle(process.Handle, out sid);
            return sid;
        }

        public static string OwnerSidStr(this Process process)
        {
            // Gives the SID's string form, which is S-1-0-0 when the lookup failed.
            return OwnerSid(process).Value;
        }

        public static bool IsNullSid(this SecurityIdentifier sid)
        {
            return sid.IsWellKnown(WellKnownSidType.NullSid);
        }
    }
}
