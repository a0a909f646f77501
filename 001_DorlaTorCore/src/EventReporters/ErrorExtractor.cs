/*
 * Maps error enum members from many areas to a fixed pair of a short type code and a readable
 * message. The areas include SDP, login, silent SSO, DPC, SWG, gateway, connection, kill switch,
 * LAN isolation, tunnel, router, health and internet checks. Every pair lives in one private
 * static table that its initializer fills once and that is only read afterwards. Get is the sole
 * way in, and a member with no entry makes it throw instead of falling back to a default pair.
 * Adding a new reportable error therefore means adding both the enum member and its entry in the
 * table.
 */
namespace DorlaTor.Core.EventReporters;
/// <summary>
/// Static, with no state apart from the lookup table, so Get needs no setup or instance. The table
/// is built by its field initializer before Get first reads it.
/// </summary>
public static class ErrorExtractor
{
    /// <summary>
    /// Keys are typed as Enum, so members of different enums stay separate keys even when they
    /// share a name or number; Zenrora.SDP.Agent.Protocol.SdpError and SdpError are distinct key
    /// sets. A repeated key in this initializer throws when the class is first used, which makes
    /// every Get call fail. Codes need not be unique: both DPC execution errors report
    /// unable_to_execute and differ only in their message, and codes mix upper and lower case, so
    /// consumers must not assume one format.
    /// </summary>
    private static readonly Dictionary<Enum, (string Type, string Message)> ErrorMappings = new()
    {
        [SdpError.ChannelOpenFailed] = ("CHANNEL_OPEN_FAILED_ERROR", "SDP channel failed to open - unable to establish connection"),
        [SdpError.ChannelCloseFailed] = ("CHANNEL_CLOSE_FAILED_ERROR", "SDP channel failed to close - error occurred during logout"),
        [SdpError.SessionCreationFailed] = ("SDP_SESSION_CREATION_FAILED_ERROR", "Failed to create SDP session - unable to establish authentication session"),
        [LogoutError.LogoutFailed] = ("LOGOUT_FAILED_ERROR", "Logout failed - error occurred during logout request"),
        [LoginReportError.CertInvalid] = ("CERT_INVALID_ERROR", "Login failed due to certificate validation error - device certificate is invalid"),
        [LoginReportError.ServerError] = ("SERVER_ERROR", "Login failed due to server error"),
        [LoginReportError.Unauthorized] = ("UNAUTHORIZED_ERROR", "Login failed - unauthorized access attempt"),
        [SilentSsoError.LoginFailed] = ("SILENT_SSO_FAILED", "Silent SSO login did not complete"),
        [SilentSsoError.TokenAcquireFailed] = ("SILENT_SSO_TOKEN_ACQUIRE_FAILED", "Silent SSO failed - unable to acquire the Entra token"),
        [DpcError.PolicyFailed] = ("unable_to_retrieve_policy", "DPC policy retrieval failed - unable to get device policy configuration from server"),
        [DpcError.PolicyExecutionFailed] = ("unable_to_execute", "DPC policy execution failed - device policy check did not pass"),
        [DpcError.AutomaticPolicyExecutionFailed] = ("unable_to_execute", "Automatic DPC policy execution failed - automatic device policy check did not pass"),
        [DpcError.LibraryLoadFailed] = ("library_load", "DPC library failed to load - unable to initialize the DPC dynamic library"),
        [SwgError.StartFailed] = ("SWG_START_FAILED_ERROR", "SWG security engine failed to start - unable to initialize secure web gateway"),
        [SwgError.StartNoFallback] = ("SWG_START_NO_FALLBACK_ERROR", "SWG security engine failed to start and no fallback policy available"),
        [SwgError.StartFallbackFailed] = ("SWG_START_FALLBACK_FAILED_ERROR", "SWG security engine failed to start even with fallback policy from cache"),
        [SwgError.FailedToApplyPolicy] = ("SWG_FAILED_TO_APPLY_POLICY_ERROR", "SWG security engine failed to apply policy"),
        [GwError.GatewayConnectionFailed] = ("GATEWAY_CONNECTION_FAILED_ERROR", "Gateway connection failed - unable to establish connection to gateway"),
        [ConnectionError.NetworkChangeFailed] = ("NETWORK_CHANGE_FAILED_ERROR", "Network change failed - disconnected before completion"),
        [ConnectionError.SplitTunnelingFailed] = ("SPLIT_TUNNELING_FAILED_ERROR", "Split tunneling failed - unable to update routing table for network exclusion"),
        [KillSwitchError.EnableFailed] = ("KILLSWITCH_ENABLE_ERROR", "Kill switch enable failed - unable to apply network filtering rules"),
        [KillSwitchError.DisableFailed] = ("KILLSWITCH_DISABLE_ERROR", "Kill switch disable failed - unable to remove network filtering rules"),
        [WifiSecurityCheckError.UnexpectedException] = ("WIFI_SECURITY_CHECK_UNEXPECTED_ERROR", "WiFi security check failed - unexpected error occurred during security scan"),
        [LanIsolationError.InvalidRuleGroup] = ("LAN_ISOLATION_INVALID_RULE_GROUP", "LAN isolation failed - invalid rule group number provided"),
        [LanIsolationError.EnableFailed] = ("LAN_ISOLATION_ENABLE_ERROR", "LAN isolation enable failed - unable to apply LAN blocking rules"),
        [LanIsolationError.DisableFailed] = ("LAN_ISOLATION_DISABLE_ERROR", "LAN isolation disable failed - unable to remove LAN blocking rules"),
        [TunnelStatusError.Dropped] = ("dropped", "Tunnel connection dropped after successful establishment"),
        [TunnelStatusError.ProtocolFallback] = ("protocol_fallback", "Protocol fallback - switching from WireGuard to OpenVPN"),
        [RouterStatusError.NoNetwork] = ("no_network", "No network connectivity detected"),
        [RouterStatusError.AirplaneMode] = ("airplane_mode", "Airplane mode is active"),
        [RouterStatusError.NicDown] = ("nic_down", "Default network adapter is not operational"),
        [RouterStatusError.NoGateway] = ("no_gateway", "No default gateway found"),
        [RouterStatusError.GatewayUnreachable] = ("gateway_unreachable", "Default gateway did not respond"),
        [HealthError.IpcBroken] = ("ipc_timeout", "IPC pipe broken - UI process ran and stopped without reconnecting"),
        [HealthError.StuckConnecting] = ("vpn_state_machine_stuck", "VPN state machine stuck in Connecting/Reconnecting beyond timeout"),
        [HealthError.StaleRoute] = ("health_check", "VPN routes remain in the routing table while disconnected"),
        [HealthError.UiProcessMissing] = ("ui_process_missing", "UI process not running while a user session is active"),
        [HealthError.VpnHostProcessMissing] = ("wghost_process_missing", "VpnHost process not running while connected on WireGuard"),
        [InternetStatusError.NetworkUnreachable] = ("network_unreachable", "Public internet is unreachable from this network"),
        [InternetStatusError.DnsResolutionFailed] = ("dns_resolution_failed", "DNS lookup failed for SDP service host"),
        [Zenrora.SDP.Agent.Protocol.SdpError.CertificateValidationFailed] = ("SDP_CERT_VALIDATION_FAILED", "SDP server certificate validation failed"),
        [Zenrora.SDP.Agent.Protocol.SdpError.InvalidSession] = ("SDP_INVALID_SESSION", "SDP session or TCP token is null"),
        [Zenrora.SDP.Agent.Protocol.SdpError.ChannelErrorClientIpNotFound] = ("SDP_CHANNEL_ERR_CLIENT_IP_NOT_FOUND", "SDP channel error - client IP not found"),
        [Zenrora.SDP.Agent.Protocol.SdpError.ChannelErrorCertInvalid] = ("SDP_CHANNEL_ERR_CERT_INVALID", "SDP channel error - certificate invalid"),
        [Zenrora.SDP.Agent.Protocol.SdpError.ChannelErrorDeviceNotFound] = ("SDP_CHANNEL_ERR_DEVICE_NOT_FOUND", "SDP channel error - device not found"),
        [Zenrora.SDP.Agent.Protocol.SdpError.ChannelErrorDeviceConflict] = ("SDP_CHANNEL_ERR_DEVICE_CONFLICT", "SDP channel error - device conflict"),
        [Zenrora.SDP.Agent.Protocol.SdpError.ChannelErrorUnauthorized] = ("SDP_CHANNEL_ERR_UNAUTHORIZED", "SDP channel error - unauthorized"),
        [Zenrora.SDP.Agent.Protocol.SdpError.ChannelErrorGatewayNotFound] = ("SDP_CHANNEL_ERR_GATEWAY_NOT_FOUND", "SDP channel error - gateway not found"),
        [Zenrora.SDP.Agent.Protocol.SdpError.ChannelErrorNotImplemented] = ("SDP_CHANNEL_ERR_NOT_IMPLEMENTED", "SDP channel error - not implemented"),
        [Zenrora.SDP.Agent.Protocol.SdpError.ChannelErrorNoAddon] = ("SDP_CHANNEL_ERR_NO_ADDON", "SDP channel error - no addon"),
        [Zenrora.SDP.Agent.Protocol.SdpError.ChannelErrorExpiredAddon] = ("SDP_CHANNEL_ERR_EXPIRED_ADDON", "SDP channel error - expired addon"),
        [Zenrora.SDP.Agent.Protocol.SdpError.ChannelErrorServerError] = ("SDP_CHANNEL_ERR_SERVER", "SDP channel error - server error"),
        [Zenrora.SDP.Agent.Protocol.SdpError.ChannelErrorDevicePostureEnforced] = ("SDP_CHANNEL_ERR_DEVICE_POSTURE", "SDP channel error - device posture enforced"),
        [Zenrora.SDP.Agent.Protocol.SdpError.ChannelErrorAgentVersionTooLow] = ("SDP_CHANNEL_ERR_AGENT_VERSION", "SDP channel error - agent version too low"),
        [Zenrora.SDP.Agent.Protocol.SdpError.ChannelErrorChinaLicenseMissing] = ("SDP_CHANNEL_ERR_CHINA_LICENSE_MISSING", "SDP channel error - China license missing"),
        [Zenrora.SDP.Agent.Protocol.SdpError.ChannelErrorGeneric] = ("SDP_CHANNEL_ERROR", "SDP channel error"),
        [Zenrora.SDP.Agent.Protocol.SdpError.SessionTimeout] = ("SDP_SESSION_TIMEOUT", "SDP session timed out"),
        [Zenrora.SDP.Agent.Protocol.SdpError.ServiceConnectionNetworkNotFound] = ("SDP_SVC_ERR_NETWORK_NOT_FOUND", "SDP service connection error - network not found"),
        [Zenrora.SDP.Agent.Protocol.SdpError.ServiceConnectionGatewayNotReady] = ("SDP_SVC_ERR_GATEWAY_NOT_READY", "SDP service connection error - gateway not ready"),
        [Zenrora.SDP.Agent.Protocol.SdpError.ServiceConnectionExpiredAddon] = ("SDP_SVC_ERR_EXPIRED_ADDON", "SDP service connection error - expired addon"),
        [Zenrora.SDP.Agent.Protocol.SdpError.ServiceConnectionGeneric] = ("SDP_SVC_ERROR", "SDP service connection error"),
        [Zenrora.SDP.Agent.Protocol.SdpError.LoginFailed] = ("SDP_LOGIN_FAILED", "SDP login failed - signout condition during channel open"),
        [Zenrora.SDP.Agent.Protocol.SdpError.SocketDropped] = ("SDP_SOCKET_DROPPED", "SDP socket dropped - connection lost unexpectedly"),
        [Zenrora.SDP.Agent.Protocol.SdpError.ServerClosed] = ("SDP_SERVER_CLOSED", "SDP channel closed unexpectedly by remote end")
    };
    /// <summary>
    /// Looks the error up by its boxed enum value and returns the stored (Type, Message) pair as it
    /// is, with no side effects, so the same member always yields the same strings. Example:
    /// Get(DpcError.PolicyFailed) returns ("unable_to_retrieve_policy", "DPC policy retrieval
    /// failed - unable to get device policy configuration from server").
    /// Get(DpcError.AutomaticPolicyExecutionFailed) returns Type "unable_to_execute" paired with
    /// the automatic-execution message.
    /// </summary>
    public static (string Type, string Message) Get(Enum error)
    {
        // The match uses the enum's own equality, which compares both the enum type and the
        // underlying value. A number cast to a listed enum type, such as (DpcError)999, is
        // therefore not found unless that exact member has an entry. A null argument makes
        // TryGetValue throw ArgumentNullException before any lookup happens.
        if (ErrorMappings.TryGetValue(error, out var mapping))
        {
            // The tuple elements are named Type and Message, so callers can read result.Type and
            // result.Message or deconstruct the pair directly.
            return mapping;
        }
        // A missing entry counts as an error, not an empty result. The ArgumentException text
        // holds the value's ToString: the member name for a defined member, or the bare number for
        // an undefined one, as in "Error mapping not found for: 999". Callers that may pass
        // unlisted members must catch this exception.
        throw new ArgumentException($"Error mapping not found for: {error}");
    }
}
