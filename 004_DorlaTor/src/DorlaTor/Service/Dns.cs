using System.Linq;
using System.Net;
using DorlaTor.Core.Misc.Dns;

namespace DorlaTor.Service
{
    /// <summary>
    /// Resolves names through one DNS server, the one the client's runtime settings name.
    /// </summary>
    public class Dns
    {
        public Dns(IPAddress dnsServerIp)
        {
            DnsServerIp = dnsServerIp;
        }

        public IPAddress DnsServerIp { get; set; }

        /// <summary>
        /// Asks DnsServerIp only (neither the system's nor public resolvers); empty when it has no
        /// answer.
        /// </summary>
        public IPAddress[] GetIpsByDnsName(string hostName)
        {
            return CustomDnsClient.Resolve(hostName, new[] { DnsServerIp }, broadcast: false, shouldUsePublicServers: false)
                .ToArray();
        }

        /// <summary>
        /// Resolves through the system's resolver, for connections without a DNS server set.
        /// </summary>
        public static IPAddress[] GetHostAddresses(string hostName)
        {
            return System.Net.Dns.GetHostAddresses(hostName);
        }
    }
}
