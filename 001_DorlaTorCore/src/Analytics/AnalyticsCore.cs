/*
 * Enumerations naming outcomes of login, signup and VPN events, and the screen an upgrade started
 * from.
 */
namespace DorlaTor.Core.Analytics
{

    public enum LoginEvent
    {
        Success,
        Error,
        Expired,
        Failed
    }

    public enum SignupEvent
    {
        Success,
        Error
    }

    public enum VpnEvent
    {
        Connecting,
        Connected,
        Disconnected,
        LocationChange
    }

    public enum UpgradeEventSource
    {
        MainScreen,
        RightMenu
    }

}
