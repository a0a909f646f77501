namespace DorlaTor.Core.Ipc.Client;

/// <summary>
/// Args for deferred VPN network removal event.
/// </summary>
public class OnDeferredVpnNetworkRemovalArgs
{
    /// <summary>
    /// The ID of the VPN network being removed.
    /// </summary>
    public string? networkId { get; set; }

    /// <summary>
    /// The name of the VPN network being removed.
    /// </summary>
    public string? networkName { get; set; }
}
