using DorlaTor.Core.Vpn;

namespace DorlaTor.Core.Ipc.Model;

/// <summary>
/// Event arguments for VPN status changes broadcast from host to clients.
/// Lean DTO containing only essential VPN status information.
/// </summary>
public sealed record VpnHostStatusEvent
{
    /// <summary>
    /// Current VPN connection protocol.
    /// Indicates which VPN protocol is active or being used.
    /// </summary>
    public ProtocolType Protocol { get; init; }

    /// <summary>
    /// Current VPN connection state.
    /// </summary>
    public VPNConnectionState State { get; init; }

    /// <summary>
    /// Error details if the VPN connection has failed.
    /// Null when no error has occurred.
    /// </summary>
    public ConnectionErrorType? Error { get; init; }

    /// <summary>
    /// Indicates whether the error state is recoverable.
    /// </summary>
    public bool Recoverable { get; init; }

    /// <summary>
    /// Timestamp of the last successful WireGuard handshake with the VPN server.
    /// </summary>
    public DateTime? LastHandshakeTime { get; init; }

    /// <summary>
    /// LUID (Locally Unique Identifier) of the WireGuard tunnel adapter.
    /// </summary>
    public ulong AdapterLuid { get; init; }

    /// <summary>
    /// Unique instance ID of the current WireGuard tunnel connection.
    /// </summary>
    public long? TunnelInstanceId { get; init; }
}
