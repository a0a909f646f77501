/*
 * Wraps Windows Service Control Manager calls made through ServiceAPIHelper. It checks, starts,
 * stops, deletes and waits on a named service, and widens the service's access list. Each public
 * method opens the SCM, then the service, does its work, and closes both handles in finally blocks
 * in reverse order. A failure to open either one returns false rather than throwing.
 * AllowServiceRightsForEveryone reads the service's DACL into managed memory, puts an allow entry
 * for Everyone first and writes the result back from an unmanaged buffer. The two wait methods
 * poll the service state every 500 ms.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using NLog;

namespace DorlaTor.Core.Misc
{
    public static class ServiceHelper
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Copies the bytes one at a time into a new array. A size of zero gives null, which
        /// GetServiceObjectDACLSecurity treats as failure.
        /// </summary>
        private static byte[] ReadUnmanagedMemoryBlock(IntPtr unmanagedPointer, UInt32 size)
        {
            if (size == 0) return null;

            byte[] binary = new byte[size];

            for (int i = 0; i < size; i++)
            {
                binary[i] = Marshal.ReadByte(unmanagedPointer, i);
            }
            
            return binary;
        }

        /// <summary>
        /// Gives IntPtr.Zero for null or empty input. Otherwise the caller owns the block and must
        /// free it with FreeHGlobal, as AllowServiceRightsForEveryone does in its finally.
        /// </summary>
        static IntPtr AllocateAndInitializeUnmanagedMemoryBlock(byte[] sourceBytes)
        {
            if (sourceBytes == null || sourceBytes.Length == 0) return IntPtr.Zero;
            
            var res = Marshal.AllocHGlobal(sourceBytes.Length);
            
            for (int i = 0; i < sourceBytes.Length; i++)
            {
                Marshal.WriteByte(res, i, sourceBytes[i]);
            }
            
            return res;
        }

        /// <summary>
        /// Uses two calls. The first passes an empty buffer and is expected to fail while putting
        /// the needed size in sizeRequired. The second fills a buffer of exactly that size. Every
        /// failure path returns null, and so does a first call that succeeds.
        /// </summary>
        static RawSecurityDescriptor GetServiceObjectDACLSecurity(IntPtr hService)
        {
            IntPtr  binary = IntPtr.Zero;
            UInt32  sizeRequired = 0;
            UInt32  sizeAllocated;

            if (hService == IntPtr.Zero) return null;

            if (!ServiceAPIHelper.QueryServiceObjectSecurity(
               hService, ServiceAPIHelper.SecurityInformationType.DaclSecurityInformation, 
                binary, 0, ref sizeRequired))
            {
                // A zero size after a failed first call means it failed for a reason other than a
                // small buffer, so there is nothing to retry.
                if (sizeRequired == 0) return null;

                // The memory to be allocated for pSecDesc is 
                // specified by the user.
                sizeAllocated = sizeRequired;

                // In low-memory situations, AllocHGlobal can fail; 
                // Allocate the memory required for the object security 
                // descriptor.
                binary = Marshal.AllocHGlobal((int) sizeAllocated);
                if (binary == IntPtr.Zero) return null;

                try
                {
                    if (ServiceAPIHelper.QueryServiceObjectSecurity(
                        hService,
                        ServiceAPIHelper.SecurityInformationType.DaclSecurityInformation,
                        binary,
                        sizeAllocated,
                        ref sizeRequired))
                    {
                        // Reads sizeRequired bytes from the filled buffer. The buffer is freed in
                        // the finally whether or not parsing succeeds.
                        var nativeBinary = ReadUnmanagedMemoryBlock(binary, sizeRequired);

                        if (nativeBinary != null)
                        {
                            return new RawSecurityDescriptor(nativeBinary, 0);
                        }
                    }
                }
                finally
                {
                    // Free the object security descriptor buffer.
                    Marshal.FreeHGlobal(binary);
                }
            }

            return null;
        }

        /// <summary>
        /// The ACE allows the given rights, used as the access mask, for the World (Everyone) SID.
        /// It carries no object-type GUIDs and no inheritance flags.
        /// </summary>
        static ObjectAce CreateAllowedACEForServiceAccess(ServiceAPIHelper.ServiceAccessRights serviceRights)
        {
            return new ObjectAce(
                AceFlags.None, AceQualifier.AccessAllowed,
                (int) serviceRights, new SecurityIdentifier(WellKnownSidType.WorldSid, null), ObjectAceFlags.None,
                Guid.Empty,
                Guid.Empty, false, null);
        }

        /// <summary>
        /// Returns true only when SetServiceObjectSecurity succeeds. It returns false both on
        /// failure and when a matching entry already exists. The SCM and the service are both
        /// opened with full access.
        /// </summary>
        public static bool AllowServiceRightsForEveryone(string serviceName, ServiceAPIHelper.ServiceAccessRights serviceRights)
        {
            var scmHandle = ServiceAPIHelper.OpenSCManager(
                null,
                null,
                ServiceAPIHelper.ScmAccessRights.AllAccess);

            if (scmHandle == IntPtr.Zero)
            {
                var lastError = Marshal.GetLastWin32Error();
                return false;
            }

            try
            {
                var serviceHandle = ServiceAPIHelper.OpenService(
                    scmHandle,
                    serviceName,
                    ServiceAPIHelper.ServiceAccessRights.AllAccess);

                if (serviceHandle == IntPtr.Zero)
                {
                    return false;
                }

                try
                {
                    var securityDescriptor = GetServiceObjectDACLSecurity(serviceHandle);

                    if (securityDescriptor == null) return false;

                    var ace = CreateAllowedACEForServiceAccess(serviceRights);

                    //check if ace exits leave if exits
                    foreach (var genAce in securityDescriptor.DiscretionaryAcl)
                    {
                        if (genAce is CommonAce CommonAce && CommonAce.AceQualifier == ace.AceQualifier &&
                            CommonAce.SecurityIdentifier.Equals(ace.SecurityIdentifier) &&
                            (CommonAce.AccessMask & ace.AccessMask) != 0)
                            //we already got this entry
                            return false;
                    }

                    // Index 0 puts the new entry ahead of all existing entries in the list.
                    securityDescriptor.DiscretionaryAcl.InsertAce(0, ace);

                    // The descriptor is rebuilt from its SDDL text, and its BinaryLength then
                    // sizes the byte array filled on the next lines.
                    var updatedDescriptor = new RawSecurityDescriptor(securityDescriptor.GetSddlForm(AccessControlSections.All));

                    var binary = new byte[updatedDescriptor.BinaryLength];

                    updatedDescriptor.GetBinaryForm(binary, 0);

                    // SetServiceObjectSecurity takes a pointer, so the bytes are copied to
                    // unmanaged memory, which the finally frees after the call.
                    var unmanagedBinary = AllocateAndInitializeUnmanagedMemoryBlock(binary);

                    if (unmanagedBinary == IntPtr.Zero) return false;

                    try
                    {
                        return ServiceAPIHelper.SetServiceObjectSecurity(
                            serviceHandle,
                            (uint) ServiceAPIHelper.SecurityInformationType.DaclSecurityInformation,
                            unmanagedBinary);
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(unmanagedBinary);
                    }
                }
                finally
                {
                    ServiceAPIHelper.CloseServiceHandle(serviceHandle);
                }
            }
            finally
            {
                ServiceAPIHelper.CloseServiceHandle(scmHandle);
            }
        }

        /// <summary>
        /// Needs only QueryStatus on the service, but the SCM is opened with full access. If that
        /// open fails, or if the service open fails for any reason such as access denied, the
        /// result is false even when the service exists.
        /// </summary>
        public static bool ServiceExists(string serviceName)
        {
            var scmHandle = ServiceAPIHelper.OpenSCManager(
                null,
                null,
                ServiceAPIHelper.ScmAccessRights.AllAccess);

            if (scmHandle == IntPtr.Zero) return false;

            try
            {
                var serviceHandle = ServiceAPIHelper.OpenService(
                    scmHandle,
                    serviceName,
                    ServiceAPIHelper.ServiceAccessRights.QueryStatus);

                if (serviceHandle == IntPtr.Zero) return false;

                try
                {
                    return true;
                }
                finally
                {
                    ServiceAPIHelper.CloseServiceHandle(serviceHandle);
                }
            }
            finally
            {
                ServiceAPIHelper.CloseServiceHandle(scmHandle);
            }
        }

        /// <summary>
        /// The timeout is counted by adding up the 500 ms sleeps, not by clock time. The default
        /// 5000 allows up to 10 status queries, 0 polls with no limit, and a negative value queries
        /// nothing and returns false. A failed status query returns false at once.
        /// </summary>
        public static bool WaitServiceRunning(string serviceName, int timeOut = 5000)
        {
            var scmHandle = ServiceAPIHelper.OpenSCManager(
                null,
                null,
                ServiceAPIHelper.ScmAccessRights.Connect);

            if (scmHandle == IntPtr.Zero)
            {
                Logger.Warn($"Open SC Manager Failed: {Marshal.GetLastWin32Error()}");
                return false;
            }

            try
            {
                var serviceHandle = ServiceAPIHelper.OpenService(
                    scmHandle,
                    serviceName,
                    ServiceAPIHelper.ServiceAccessRights.QueryStatus);

                if (serviceHandle == IntPtr.Zero)
                {
                    Logger.Warn($"Open Service Failed: {Marshal.GetLastWin32Error()}");
                    return false;
                }

                try
                {

                    var status = new ServiceAPIHelper.ServiceStatus();
                    for (var i = 0; i < timeOut || timeOut == 0; i += 500)
                    {
                        if (!ServiceAPIHelper.QueryServiceStatus(serviceHandle, ref status))
                        {
                            Logger.Warn($"Query Service Status Failed: {Marshal.GetLastWin32Error()}");
                            return false;
                        }

                        if (status.dwCurrentState == ServiceAPIHelper.ServiceState.Running)
                        {
                            return true;
                        }

                        // This sleep also runs after the last query, so a wait that times out
                        // lasts at least the full timeout.
                        Thread.Sleep(500);
                    }
                }
                finally
                {
                    ServiceAPIHelper.CloseServiceHandle(serviceHandle);
                }
            }
            finally
            {
                ServiceAPIHelper.CloseServiceHandle(scmHandle);
            }

            return false;
        }

        /// <summary>
        /// Unlike WaitServiceRunning, only StopPending keeps polling. Any other state than Stopped
        /// returns false at once, so a service still Running when this is called gives false
        /// without waiting.
        /// </summary>
        public static bool WaitServiceStopped(string serviceName, int timeOut = 5000)
        {
            var scmHandle = ServiceAPIHelper.OpenSCManager(
                null,
                null,
                ServiceAPIHelper.ScmAccessRights.Connect);

            if (scmHandle == IntPtr.Zero)
            {
                Logger.Warn($"Open SC Manager Failed: {Marshal.GetLastWin32Error()}");
                return false;
            }

            try
            {
                var serviceHandle = ServiceAPIHelper.OpenService(
                    scmHandle,
                    serviceName,
                    ServiceAPIHelper.ServiceAccessRights.QueryStatus);

                if (serviceHandle == IntPtr.Zero)
                {
                    Logger.Warn($"Open Service Failed: {Marshal.GetLastWin32Error()}");
                    return false;
                }

                try
                {

                    var status = new ServiceAPIHelper.ServiceStatus();
                    for (var i = 0; i < timeOut || timeOut == 0; i += 500)
                    {
                        if (!ServiceAPIHelper.QueryServiceStatus(serviceHandle, ref status))
                        {
                            Logger.Warn($"Query Service Status Failed: {Marshal.GetLastWin32Error()}");
                            return false;
                        }

                        switch (status.dwCurrentState)
                        {
                            case ServiceAPIHelper.ServiceState.Stopped:
                                return true;
                            case ServiceAPIHelper.ServiceState.StopPending:
                                Thread.Sleep(500);
                                break;
                            default:
                                return false;
                        }
                    }
                }
                finally
                {
                    ServiceAPIHelper.CloseServiceHandle(serviceHandle);
                }
            }
            finally
            {
                ServiceAPIHelper.CloseServiceHandle(scmHandle);
            }

            return false;
        }

        /// <summary>
        /// Starts the service with no start arguments and does no polling. WaitServiceRunning is
        /// the way to wait for the Running state.
        /// </summary>
        public static bool StartServiceByName(string serviceName)
        {
            var scmHandle = ServiceAPIHelper.OpenSCManager(
                null,
                null,
                ServiceAPIHelper.ScmAccessRights.Connect);

            if (scmHandle == IntPtr.Zero) return false;

            try
            {
                var serviceHandle = ServiceAPIHelper.OpenService(
                    scmHandle,
                    serviceName,
                    ServiceAPIHelper.ServiceAccessRights.Start);

                if (serviceHandle == IntPtr.Zero) return false;

                try
                {
                    return ServiceAPIHelper.StartServiceW(serviceHandle, 0, IntPtr.Zero);
                }
                finally
                {
                    ServiceAPIHelper.CloseServiceHandle(serviceHandle);
                }
            }
            finally
            {
                ServiceAPIHelper.CloseServiceHandle(scmHandle);
            }
        }

        /// <summary>
        /// Sends the Stop control and counts StopPending as success, as well as Stopped. Callers
        /// that need a full stop can follow this with WaitServiceStopped.
        /// </summary>
        public static bool StopServiceByName(string serviceName)
        {
            var scmHandle = ServiceAPIHelper.OpenSCManager(
                null,
                null,
                ServiceAPIHelper.ScmAccessRights.Connect);

            if (scmHandle == IntPtr.Zero) return false;

            try
            {
                var serviceHandle = ServiceAPIHelper.OpenService(
                    scmHandle,
                    serviceName,
                    ServiceAPIHelper.ServiceAccessRights.AllAccess);

                if (serviceHandle == IntPtr.Zero) return false;

                try
                {
                    ServiceAPIHelper.ServiceStatus status = new ServiceAPIHelper.ServiceStatus();
                    if (!ServiceAPIHelper.ControlService(serviceHandle,
                        ServiceAPIHelper.ServiceControl.Stop, ref status)) return false;
                    
                    return status.dwCurrentState == ServiceAPIHelper.ServiceState.Stopped ||
                           status.dwCurrentState == ServiceAPIHelper.ServiceState.StopPending;
                }
                finally
                {
                    ServiceAPIHelper.CloseServiceHandle(serviceHandle);
                }
            }
            finally
            {
                ServiceAPIHelper.CloseServiceHandle(scmHandle);
            }
        }

        /// <summary>
        /// Windows removes a service marked for deletion only after it has stopped and all handles
        /// to it are closed, including the ones closed in the finally blocks here.
        /// </summary>
        public static bool DeleteService(string serviceName)
        {
            var scmHandle = ServiceAPIHelper.OpenSCManager(
                null,
                null,
                ServiceAPIHelper.ScmAccessRights.AllAccess);

            if (scmHandle == IntPtr.Zero) return false;

            try
            {
                var serviceHandle = ServiceAPIHelper.OpenService(
                    scmHandle,
                    serviceName,
                    ServiceAPIHelper.ServiceAccessRights.AllAccess);

                if (serviceHandle == IntPtr.Zero) return false;

                try
                {
                    return ServiceAPIHelper.DeleteService(serviceHandle);
                }
                finally
                {
                    ServiceAPIHelper.CloseServiceHandle(serviceHandle);
                }
            }
            finally
            {
                ServiceAPIHelper.CloseServiceHandle(scmHandle);
            }
        }
    }
}
