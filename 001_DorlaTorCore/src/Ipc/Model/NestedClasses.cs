using System.Collections.Immutable;
using Newtonsoft.Json;
using DorlaTor.Core.FeatureFlags;
using DorlaTor.Core.WebApiInterface;

namespace DorlaTor.Core.Ipc.Model;

/// <summary>
/// Indicates reason to be autorun
/// </summary>
public enum AutorunReason
{
    /// <summary>
    /// Values are single bit flags, AlwaysOn 4 and AutoLaunchOnBoot 2, so they can be tested
    /// independently.
    /// </summary>
    AlwaysOn = 0b0000100,
    AutoLaunchOnBoot = 0b0000010,
}

public interface ILoginError
{
    string Title { get; }
    string Message { get; }
}

public interface IVpnNetworks
{
    ImmutableArray<Location> Networks { get; init; }
    string AutomaticPublicNetworkId { get; init; }
}

public enum LogCollectionCompletedStatus
{
    Success,
    Failure,
    Cancel
}

public enum LogsCollectionMode
{
    SilenceCollect,
    UserCollect
}

/// <summary>
/// Ordered from least to most connectivity; comparisons between levels depend on this order.
/// </summary>
public enum ConnectivityLevel
{
    /// <summary>Network is physically or logically unreachable or connected to a network with no gateway</summary>
    None,

    /// <summary>
    /// Connected but there's no internet access.<br/>
    /// For example, hotel WiFi that requires login or the network is connected to a router but our VPN server is not reachable
    /// </summary>
    LocalAccess,

    /// <summary>Connected hotspot that can be used, but can't provice internet access without it's own VPN</summary>
    ConstrainedInternetAccess,

    /// <summary>Normal type of network that provides internet access</summary>
    InternetAccess,
}

/// <summary>
/// Numeric values are fixed explicitly, so persisted or transmitted values keep their meaning if
/// members are reordered.
/// </summary>
public enum SessionExpiryThreshold
{
    Hours24 = 0,
    Hours2 = 1,
    Minutes30 = 2
}
