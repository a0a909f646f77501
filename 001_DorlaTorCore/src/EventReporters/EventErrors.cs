/*
 * Error and event-type enums for event reporting, one per area, such as connection, policy,
 * gateway, health, login and tunnel. No member has an explicit value, so each member's number is
 * its position. Inserting or reordering members renumbers every later one, which matters wherever
 * these values are stored or sent as integers.
 */
namespace DorlaTor.Core.EventReporters;

public enum ConnectionError
{
    NetworkChangeFailed,
    SplitTunnelingFailed
}

public enum DpcError
{
    PolicyFailed,
    PolicyExecutionFailed,
    AutomaticPolicyExecutionFailed,
    LibraryLoadFailed
}

/// <summary>
/// Failed and FailedSingle are separate values: 2 and 4.
/// </summary>
public enum EventType
{
    Start,
    End,
    Failed,
    Status,
    FailedSingle
}

public enum GwError
{
    GatewayConnectionFailed
}

public enum HealthError
{
    IpcBroken,
    StuckConnecting,
    StaleRoute,
    UiProcessMissing,
    VpnHostProcessMissing
}

public enum InternetStatusError
{
    NetworkUnreachable,
    DnsResolutionFailed
}

public enum KillSwitchError
{
    EnableFailed,
    DisableFailed
}

/// <summary>
/// EnableFailed here is 1, while the same name in KillSwitchError is 0, so values from different
/// enums must not be compared as numbers.
/// </summary>
public enum LanIsolationError
{
    InvalidRuleGroup,
    EnableFailed,
    DisableFailed
}

public enum LoginReportError
{
    CertInvalid,
    ServerError,
    Unauthorized
}

public enum LogoutError
{
    LogoutFailed
}

public enum RouterStatusError
{
    NoNetwork,
    AirplaneMode,
    NicDown,
    NoGateway,
    GatewayUnreachable
}

/// <summary>
/// This is the largest enum here, with 27 values running from ChannelOpenFailed at 0 to
/// ServerClosed at 26.
/// </summary>
public enum SdpError
{
    ChannelOpenFailed,
    ChannelCloseFailed,
    SessionCreationFailed,
    CertificateValidationFailed,
    InvalidSession,
    ChannelErrorClientIpNotFound,
    ChannelErrorCertInvalid,
    ChannelErrorDeviceNotFound,
    ChannelErrorDeviceConflict,
    ChannelErrorUnauthorized,
    ChannelErrorGatewayNotFound,
    ChannelErrorNotImplemented,
    ChannelErrorNoAddon,
    ChannelErrorExpiredAddon,
    ChannelErrorServerError,
    ChannelErrorDevicePostureEnforced,
    ChannelErrorAgentVersionTooLow,
    ChannelErrorChinaLicenseMissing,
    ChannelErrorGeneric,
    SessionTimeout,
    ServiceConnectionNetworkNotFound,
    ServiceConnectionGatewayNotReady,
    ServiceConnectionExpiredAddon,
    ServiceConnectionGeneric,
    LoginFailed,
    SocketDropped,
    ServerClosed
}

public enum SilentSsoError
{
    LoginFailed,
    TokenAcquireFailed
}

public enum SwgError
{
    StartFailed,
    StartNoFallback,
    StartFallbackFailed,
    FailedToApplyPolicy
}

public enum TunnelStatusError
{
    Dropped,
    ProtocolFallback
}

public enum WifiSecurityCheckError
{
    UnexpectedException
}
