/*
 * Lifecycle states a VPN connection moves through, including reconnecting and error.
 */
namespace DorlaTor.Core.Vpn
{

    public enum VPNConnectionState
    {
        Initializing,
        Connected,
        Stopping,
        Stopped,
        Reconnecting,
        Error
    }

}
