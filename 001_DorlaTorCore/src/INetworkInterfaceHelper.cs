using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;

namespace DorlaTor.Core;

/// <summary>
/// Helper class for working with network interfaces on Windows.
/// </summary>
public interface INetworkInterfaceHelper
{
    /// <summary>
    /// Returns an adapter rather than a nullable one, so a missing default route surfaces as
    /// whatever the implementation does on failure, not as null.
    /// </summary>
    INetworkAdapter GetDefaultNetworkAdapter();
    INetworkAdapter GetInterfaceByGateway(IPAddress gatewayAddress, bool logFailedRetries = true);
    (IPAddress? gateway, IPAddress? localAddress, int nicIndex, string name) GetDefaultAdapterInformation();
    (IPAddress? gateway, IPAddress? localAddress, int nicIndex, string name) GetAdapterInformation(INetworkAdapter adapter);
    IPAddress? NetmaskValueToIPAddress(int netmaskValue);
    /// <summary>
    /// Nullable result: callers must handle the case where no interface routes to the address.
    /// </summary>
    INetworkAdapter? GetBestInterfaceForAddress(IPAddress addr, bool logFailedRetries = true);
    INetworkAdapter GetInterfaceByIndex(int interfaceIndex);
    /// <summary>
    /// Returns a fresh network adapter by scanning network interfaces instead of using the cached index.
    /// </summary>
    /// <param name="interfaceIndex">The index of the interface to retrieve.</param>
    /// <returns>A fresh network adapter instance.</returns>
    INetworkAdapter GetInterfaceByIndexFresh(int interfaceIndex);
    /// <summary>
    /// Retries up to numRetries times by default, since an adapter may not be visible yet just
    /// after it is created; logFailedRetries lets callers silence expected misses.
    /// </summary>
    INetworkAdapter GetInterfaceByName(string nicName, int numRetries = 10, bool logFailedRetries = true);
    IPAddress GetIpv4Address(INetworkAdapter adapter);
    /// <summary>
    /// Checks if an adapter matches the partial configuration (gateway, address, and interface index).
    /// </summary>
    /// <param name="adapter">The adapter to check.</param>
    /// <param name="gateway">The expected gateway address.</param>
    /// <param name="address">The expected local address.</param>
    /// <param name="interfaceIndex">The expected interface index.</param>
    /// <returns>True if the adapter matches the partial configuration, false otherwise.</returns>
    bool MatchesPartialConfig(INetworkAdapter adapter, IPAddress? gateway, IPAddress? address, int interfaceIndex);
    INetworkAdapter[] GetAllInterfaces();

    INetworkAdapter[] GetAllInterfaces(Func<INetworkAdapter, bool> checkFunc);

    string[] GetDnsSuffixSearchOrder();
    void SetDnsSuffixSearchOrder(string[] suffixes);
    void SetInterfaceMetric(string interfaceName, uint metric);

    /// <summary>
    /// Sets the DNS servers for a network adapter in the registry.
    /// </summary>
    /// <param name="adapterGuid">The GUID of the network adapter.</param>
    /// <param name="dnsServers">The DNS server addresses to set.</param>
    /// <returns>True if the operation succeeded, false otherwise.</returns>
    bool SetAdapterDnsServers(Guid adapterGuid, string[] dnsServers);

    /// <summary>
    /// Clears the DNS servers for a network adapter in the registry.
    /// </summary>
    /// <param name="adapterGuid">The GUID of the network adapter.</param>
    /// <returns>True if the operation succeeded, false otherwise.</returns>
    bool ClearAdapterDnsServers(Guid adapterGuid);

    /// <summary>
    /// Attempts to get the network interface index for a given network adapter.
    /// </summary>
    /// <param name="adapter">The network adapter to get the index for.</param>
    /// <param name="index">When this method returns, contains the interface index if the operation succeeded; otherwise, -1.</param>
    /// <returns>True if the interface index was successfully retrieved; otherwise, false.</returns>
    bool TryGetNetworkInterfaceIndex(INetworkAdapter adapter, out int index);

    /// <summary>
    /// The out flag reports whether an existing DNS server lies outside the adapter subnet, which
    /// changes how DNS must be reached once routes are altered.
    /// </summary>
    bool GetDefaultGatewayAndDnsServers(out string gateway, out List<DnsAndSubnet> dnses, out bool isExistingDnsNotOnSameSubnet);

    IPAddress? GetNetworkAddress(IPAddress address, IPAddress subnetMask);
    /// <summary>
    /// Both addresses are compared after masking with the same subnetMask, so the mask must suit
    /// both address families.
    /// </summary>
    bool IsInSameSubnet(IPAddress address2, IPAddress address, IPAddress subnetMask);
    /// <summary>
    /// Unspecified returns gateways of every family; pass InterNetwork or InterNetworkV6 to filter.
    /// </summary>
    List<IPAddress> GetGatewayAddresses(INetworkAdapter adapter, AddressFamily addressFamily = AddressFamily.Unspecified);
}
