using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Core.Ipc.Model.Wifi;
using DorlaTor.Core.WebApiInterface;

namespace DorlaTor.Core.Ipc.Model;

public enum SecurityCheckStatus
{
    NotStarted,
    Running,
    Pending,
    Success,
    GeneralError,
    DpcFailed,
    Disabled
}

/// <summary>
/// The protocol represents the type of connection which can be used to connect to the VPN gateway
/// </summary>
public enum ProtocolType:int
{
    /// <summary>
    /// Deprecated, keeping here for backward compatibility
    /// </summary>
    [Obsolete("Deprecated, keeping here for backward compatibility")]
    IKEv2 = default,
    /// <summary>
    /// Members after the obsolete IKEv2 count on from zero, so OPENVPN is 1; removing IKEv2 would
    /// renumber every stored value.
    /// </summary>
    OPENVPN,
    BEST_AVAILABLE,
    WIREGUARD
}

public enum NotificationMode
{
    Alert,
    Expired,
    Positive,
    Info
}
