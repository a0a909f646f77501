/*
 * Builds an immutable, name-sorted snapshot of VPN locations from a set of VPN configs. Each
 * location gets an OpenVPN and a WireGuard config filled from the same config fields. The second
 * constructor runs the private iterator once and picks the automatic public network. The
 * parameterless constructor gives an empty list with no automatic network.
 */
using System.Collections.Immutable;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.WebApiInterface;

namespace DorlaTor.Core.Ipc.Model;

public class VpnNetworks : IVpnNetworks
{
    /// <summary>
    /// Creates an empty VpnNetworks instance with no networks.
    /// </summary>
    public VpnNetworks()
    {
        // Set explicitly because a default ImmutableArray is uninitialized and throws on most
        // uses; AutomaticPublicNetworkId stays null.
        Networks = ImmutableArray<Location>.Empty;
    }

    public VpnNetworks(IVpnConfigs configs, Sdp.Models.SessionSecretPair keys, string userId)
    {
        // OrderBy is stable, so equal names keep the order AllConfigs returned them in;
        // ToImmutableArray runs the lazy iterator once, so the troubleshooting check and keys are
        // fixed at construction.
        Networks = EnumerateLocations(configs, keys.AccessKey, keys.SecretKey, userId)
            .OrderBy(x => x.Name)
            .ToImmutableArray();
        // Null when configs.Public is empty, even if Nearest is set, and also when Nearest itself
        // is null.
        AutomaticPublicNetworkId = configs.Public.Any() ? configs.Nearest?.Id : null;
    }

    /// <summary>
    /// Init-only, so an object initializer can replace the value either constructor computed.
    /// </summary>
    public ImmutableArray<Location> Networks { get; init; }

    public string? AutomaticPublicNetworkId { get; init; }

    private static IEnumerable<Location> EnumerateLocations(IVpnConfigs configs, string accessKey,
        string secretKey, string userId)
    {
        foreach (var config in configs.AllConfigs())
        {
            // Membership in configs.Private decides both IsPrivate and IsPublicNetwork, so a
            // config not listed in Private counts as public even if it is absent from
            // configs.Public.
            var isPrivate = configs.Private.Contains(config);

            // FlagImage is a plain concatenation of the static files URL and the flag path, with
            // no separator added; only the OpenVPN config receives the keys, user id and config
            // file text.
            yield return new Location
            {
                Id = config.Id,
                Name = config.Name,
                Recommended = configs.Recommended.Contains(config),
                IsPrivate = isPrivate,
                FlagImage = WebApi.StaticFilesUrl + config.Flag.Url,
                FlagObjId = config.FlagObjId,
                SplitTunnelingEnabled = config.SplitTunnelingEnabled,
                DnsFilteringEnabled = config.DnsFilteringEnabled,
                PrivateDNSEnabled = config.CustomDnsEnabled,
                UpdatedAt = config.UpdatedAt,
                OpenVPNConfig = new OpenVPNConfig
                {
                    NetworkId = config.Id,
                    NetworkName = config.Name,
                    VpnUsername = accessKey,
                    VpnPassword = Troubleshooting.ForceOpenVpnAuthFailure() ? "trash" : secretKey,
                    Username = userId,
                    DomainName = config.Dns,
                    SplitTunnelingExclusionMode = config.SplitTunnelingExclusionMode,
                    SplitTunnelingDestinations = config.SplitTunnelingDestinations
                        .MergeWith(config.SplitTunnelingCIDRObjects),
                    SplitTunnelingFQDNs = config.SplitTunnelingFQDNs,
                    SplitTunnelingUpdatableObjects = config.SplitTunnelingUpdatableObjects,
                    SplitTunnelingCidrExceptions = config.SplitTunnelingCidrExceptions,
                    VPNSubnet = config.VPNSubnet,
                    SplitTunnelingEnabled = config.SplitTunnelingEnabled,
                    CustomDnsEnabled = config.CustomDnsEnabled,
                    CustomDns = config.CustomDns,
                    CustomDnsSuffixes = config.CustomDnsSuffixes,
                    OpenVpnConfigFileContent = config.OpenVpnConfig,
                    IsPublicNetwork = !isPrivate
                },
                WireGuardConfig = new WireGuardConfig
                {
                    NetworkId = config.Id,
                    NetworkName = config.Name,
                    DomainName = config.Dns,
                    SplitTunnelingExclusionMode = config.SplitTunnelingExclusionMode,
                    SplitTunnelingDestinations =
                        config.SplitTunnelingDestinations.MergeWith(config.SplitTunnelingCIDRObjects),
                    SplitTunnelingFQDNs = config.SplitTunnelingFQDNs,
                    SplitTunnelingUpdatableObjects = config.SplitTunnelingUpdatableObjects,
                    SplitTunnelingCidrExceptions = config.SplitTunnelingCidrExceptions,
                    VPNSubnet = config.VPNSubnet,
                    SplitTunnelingEnabled = config.SplitTunnelingEnabled,
                    CustomDnsEnabled = config.CustomDnsEnabled,
                    CustomDns = config.CustomDns,
                    CustomDnsSuffixes = config.CustomDnsSuffixes,
                    IsPublicNetwork = !isPrivate
                }
            };
        }
    }
}
