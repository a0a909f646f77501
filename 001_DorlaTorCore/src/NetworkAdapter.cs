/*
 * Immutable descriptions of a network interface and its unicast addresses, with every value set
 * once through init properties.
 */
using System.Net;
using System.Net.NetworkInformation;

namespace DorlaTor.Core;

public sealed class UnicastAdapterAddress
{
    public required IPAddress Address { get; init; }
    /// <summary>
    /// Only Address is required, so IPv4Mask stays null unless an initializer sets it.
    /// </summary>
    public IPAddress IPv4Mask { get; init; }
    public int PrefixLength { get; init; }
}

internal sealed class NetworkAdapter : INetworkAdapter
{
    public string Name { get; init; }
    public string Description { get; init; }
    public string Id { get; init; }
    public NetworkInterfaceType InterfaceType { get; init; }
    public OperationalStatus OperationalStatus { get; init; }
    /// <summary>
    /// Both indexes default to -1 when no value is assigned at construction.
    /// </summary>
    public int Ipv4Index { get; init; } = -1;
    public int Ipv6Index { get; init; } = -1;
    public PhysicalAddress PhysicalAddress { get; init; } = PhysicalAddress.None;
    /// <summary>
    /// The list properties default to empty arrays rather than null, so they can be enumerated
    /// without a null check unless an initializer sets null.
    /// </summary>
    public IReadOnlyList<UnicastAdapterAddress> UnicastAddresses { get; init; } = Array.Empty<UnicastAdapterAddress>();
    public IReadOnlyList<IPAddress> GatewayAddresses { get; init; } = Array.Empty<IPAddress>();
    public IReadOnlyList<IPAddress> DnsAddresses { get; init; } = Array.Empty<IPAddress>();
}
