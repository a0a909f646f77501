/*
 * Pairs a service connection state with whether the VPN was connected.
 */
using DorlaTor.Core.Sdp.Models;

namespace DorlaTor.Core.Ipc.Client;

public record OnSdpServiceConnectionUpdateArgs(
    ServiceConnectionState sdpServiceConnectionState,
    bool vpnWasConnected);
