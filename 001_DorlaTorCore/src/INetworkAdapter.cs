/*
 * Read-only view of one network adapter: its identity, type, status, per-family interface indexes,
 * hardware address, and unicast, gateway and DNS address lists.
 */
using System.Net;
using System.Net.NetworkInformation;

namespace DorlaTor.Core;

public interface INetworkAdapter
{
    string Name { get; }
    string Description { get; }
    string Id { get; }
    NetworkInterfaceType InterfaceType { get; }
    OperationalStatus OperationalStatus { get; }
    int Ipv4Index { get; }
    int Ipv6Index { get; }
    PhysicalAddress PhysicalAddress { get; }
    IReadOnlyList<UnicastAdapterAddress> UnicastAddresses { get; }
    IReadOnlyList<IPAddress> GatewayAddresses { get; }
    IReadOnlyList<IPAddress> DnsAddresses { get; }
}
