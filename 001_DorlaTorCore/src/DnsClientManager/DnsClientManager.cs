/*
 * Reads and changes the DNS server addresses of the machine's network interfaces. To set servers,
 * the code splits the given addresses by family and selects interfaces that are up, support that
 * family, have a nonzero index and already list DNS servers. It then runs the
 * Set-DnsClientServerAddress cmdlet once per interface with the whole address list; resetting runs
 * the same cmdlet with -ResetServerAddresses. GetInterfaceIndex returns 0 to mean "no usable
 * index", and such interfaces are skipped everywhere. The methods are static and query the
 * interfaces afresh on each call.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using NLog;
using DorlaTor.Core.Extensions;

namespace DorlaTor.Core.DnsClientManager
{
    public class DnsClientManager
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private static readonly DnsClientManager DefaultInstance = new();

        public DnsClientManager()
        {
        }

        /// <summary>
        /// Only interfaces that pass GetAvailableInterfaces are reset, so an interface that
        /// currently lists no DNS servers is left alone. The cmdlet's result is not checked.
        /// </summary>
        public static void ResetDnsServers(NetworkInterfaceComponent componentType = NetworkInterfaceComponent.IPv4)
        {
            foreach (var netInterface in GetAvailableInterfaces(componentType))
            {
                var interfaceIndex = GetInterfaceIndex(netInterface, componentType);
                if (interfaceIndex != 0)
                {
                    PowerShellExtensions.RunCmdlet("Set-DnsClientServerAddress", new List<string> { $"-InterfaceIndex {interfaceIndex}", "-ResetServerAddresses" });
                }
            }
        }

        /// <summary>
        /// Returns the number of interfaces on which the cmdlet reported success.
        /// </summary>
        public static int SetDnsServer(IPAddress dnsServer)
        {
            return SetDnsServers(new List<IPAddress> { dnsServer });
        }

        /// <summary>
        /// Returns the number of successful interface updates, summed over IPv4 and IPv6. Null or
        /// empty input returns 0 and changes nothing. A dual-stack adapter can be counted twice:
        /// one IPv4 and one IPv6 address applied to it gives 2.
        /// </summary>
        public static int SetDnsServers(IEnumerable<IPAddress>? dnsServers)
        {
            var appliedInterfacesCount = 0;
            if (dnsServers != null && dnsServers.Any())
            {
                var parsedV4Servers = new List<IPAddress>();
                var parsedV6Servers = new List<IPAddress>();

                foreach (var dns in dnsServers)
                {
                    // Addresses of any other family are dropped without notice.
                    switch (dns.AddressFamily)
                    {
                        case AddressFamily.InterNetwork:
                            parsedV4Servers.Add(dns);
                            break;
                        case AddressFamily.InterNetworkV6:
                            parsedV6Servers.Add(dns);
                            break;
                    }
                }

                // A family with no addresses is skipped, so interfaces of that family keep their
                // current servers.
                if (parsedV4Servers.Count > 0)
                {
                    var v4Interfaces = GetAvailableInterfaces(NetworkInterfaceComponent.IPv4);
                    appliedInterfacesCount += ApplyDnsServersForInterfaces(v4Interfaces, parsedV4Servers, NetworkInterfaceComponent.IPv4);
                }

                if (parsedV6Servers.Count > 0)
                {
                    var v6Interfaces = GetAvailableInterfaces(NetworkInterfaceComponent.IPv6);
                    appliedInterfacesCount += ApplyDnsServersForInterfaces(v6Interfaces, parsedV6Servers, NetworkInterfaceComponent.IPv6);
                }
            }

            return appliedInterfacesCount;

            string GetParamForAddressList(List<IPAddress> addressList)
            {
                var paramString = string.Empty;
                foreach (var addr in addressList)
                {
                    paramString += $"{addr}, ";
                }

                return "-ServerAddresses {" + paramString[..^2] + "}"; //Removes last- ,
            }

            // This local count is separate from the outer one of the same name. It counts only
            // interfaces where RunCmdlet returned true, and a null or empty interface list yields
            // 0.
            int ApplyDnsServersForInterfaces(List<NetworkInterface>? netInterfaces, List<IPAddress> servers, NetworkInterfaceComponent componentType)
            {
                var appliedInterfacesCount = 0;

                if (netInterfaces != null && netInterfaces.Count > 0)
                {
                    // The parameter string is built once and reused for every interface.
                    var paramDns = GetParamForAddressList(servers);

                    foreach (var netInterface in netInterfaces)
                    {
                        var interfaceIndex = GetInterfaceIndex(netInterface, componentType);
                        if (interfaceIndex != 0)
                        {
                            if (PowerShellExtensions.RunCmdlet("Set-DnsClientServerAddress", new List<string> { $"-InterfaceIndex {interfaceIndex}", paramDns }))
                            {
                                appliedInterfacesCount++;
                            }
                        }
                    }
                }
                return appliedInterfacesCount;
            }
        }

        /// <summary>
        /// Returns a new list, which is empty when the interface is null or has no IP properties.
        /// </summary>
        public static IEnumerable<IPAddress> GetDnsServersForInterface(NetworkInterface? netInterface)
        {
            var result = new List<IPAddress>();
            if (netInterface is not null)
            {
                var netInterfaceProperties = netInterface.GetIPProperties();
                if (netInterfaceProperties is not null)
                {
                    result.AddRange(netInterfaceProperties.DnsAddresses);
                }
            }
            return result;
        }

        /// <summary>
        /// The index is matched only as an IPv4 index among available interfaces. An unknown index,
        /// or one that belongs only to IPv6, gives an empty list.
        /// </summary>
        public static IEnumerable<IPAddress> GetDnsServersForInterface(int interfaceIndex)
        {
            var result = new List<IPAddress>();
            var netInterface = GetNetworkInterfaceByIndex(interfaceIndex, NetworkInterfaceComponent.IPv4);
            if (netInterface is not null)
            {
                var interfaceProperties = netInterface.GetIPProperties();
                if (interfaceProperties is not null && interfaceProperties.DnsAddresses is not null)
                {
                    result.AddRange(interfaceProperties.DnsAddresses);
                }
            }
            return result;
        }

        /// <summary>
        /// Interfaces that are down, lack the family, have index 0 or list no DNS servers are
        /// excluded. Because of the last condition, Set and Reset never touch an interface that has
        /// no servers configured.
        /// </summary>
        public static List<NetworkInterface> GetAvailableInterfaces(NetworkInterfaceComponent componentType = NetworkInterfaceComponent.IPv4)
        {
            return NetworkInterface.GetAllNetworkInterfaces().ToList().FindAll(netInterface =>
            {
                if (netInterface.OperationalStatus != OperationalStatus.Up)
                    return false;

                if (!netInterface.Supports(componentType))
                    return false;

                if (GetInterfaceIndex(netInterface, componentType) == 0)
                    return false;

                var ipInterfaceProperties = netInterface.GetIPProperties();
                if (ipInterfaceProperties is null)
                    return false;

                return ipInterfaceProperties.DnsAddresses is not null &&
                       ipInterfaceProperties.DnsAddresses.Count > 0;
            });
        }

        private static NetworkInterface? GetNetworkInterfaceByIndex(int interfaceIndex, NetworkInterfaceComponent componentType)
        {
            // GetAvailableInterfaces is called with its IPv4 default whatever componentType is, so
            // only IPv4-capable interfaces are searched.
            return GetAvailableInterfaces().Find(netInterface => netInterface is not null && GetInterfaceIndex(netInterface, componentType) == interfaceIndex);
        }

        /// <summary>
        /// Returns 0 when the interface is null, does not support the family, or returns no
        /// properties for it, and for any componentType other than IPv4 or IPv6.
        /// </summary>
        private static int GetInterfaceIndex(NetworkInterface? netInterface, NetworkInterfaceComponent componentType)
        {
            var result = 0;
            if (netInterface is not null && netInterface.Supports(componentType))
            {
                var interfaceProperties = netInterface.GetIPProperties();
                if (interfaceProperties is not null)
                {
                    switch (componentType)
                    {
                        case NetworkInterfaceComponent.IPv4:
                            var ipv4Properties = interfaceProperties.GetIPv4Properties();
                            if (ipv4Properties is not null)
                            {
                                result = ipv4Properties.Index;
                            }
                            break;
                        case NetworkInterfaceComponent.IPv6:
                            var ipv6Properties = interfaceProperties.GetIPv6Properties();
                            if (ipv6Properties is not null)
                            {
                                result = ipv6Properties.Index;
                            }
                            break;
                    }
                }
            }
            return result;
        }
    }
}
