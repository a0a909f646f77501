/*
 * Wraps the native IP interface change notification. The handle from NotifyIpInterfaceChange is
 * later passed to CancelMibChangeNotify2 to stop callbacks, and both calls return Win32 status
 * codes.
 */
using System.Net.Sockets;
using Microsoft.Win32.SafeHandles;
using DorlaTor.Core.WindowsNative.SafeHandles;
using DorlaTor.Core.NetworkInfo;


namespace DorlaTor.Core;

public interface IWindowsApiWrapper
{
    uint NotifyIpInterfaceChange(AddressFamily family, NetworkInterfaceProvider.IpInterfaceChangeCallback callback, IntPtr callerContext, bool initialNotification, out IntPtr notificationHandle);
    uint CancelMibChangeNotify2(IntPtr notificationHandle);
}
