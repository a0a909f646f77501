using System;
using System.Collections.Generic;
using System.Net;

namespace DorlaTor.Core.Misc.Dns
{
    public static class PublicDnsResolvers
    {
        private static readonly IPAddress[] _googleDnsServers = new[]
        {
            // Primary and secondary public Google DNS servers
            // https://developers.google.com/speed/public-dns
            IPAddress.Parse("8.8.8.8"),
            IPAddress.Parse("8.8.4.4")
        };

        private static readonly IPAddress[] _alibabaDnsServers = new[]
        {
            IPAddress.Parse("223.5.5.5"),
            IPAddress.Parse("223.6.6.6")
        };

        private static readonly IReadOnlyList<IPAddress> _googleResolvers =
            Array.AsReadOnly(_googleDnsServers);

        private static readonly IReadOnlyList<IPAddress> _alibabaResolvers =
            Array.AsReadOnly(_alibabaDnsServers);

        // Written through SetChinaActive and read by CustomDnsClient on other threads; a
        // volatile reference keeps every resolver call reading one coherent snapshot of the list.
        private static volatile IReadOnlyList<IPAddress> _current = _googleResolvers;

        public static IReadOnlyList<IPAddress> Current => _current;

        /// <summary>
        /// Reference comparison works because _current only ever holds one of the two fixed list
        /// instances.
        /// </summary>
        public static bool IsChinaActive => ReferenceEquals(_current, _alibabaResolvers);

        /// <summary>
        /// Selects the Alibaba resolvers when <paramref name="china"/> is true, otherwise the
        /// Google resolvers (the initial choice).
        /// </summary>
        internal static void SetChinaActive(bool china)
        {
            _current = china ? _alibabaResolvers : _googleResolvers;
        }

        /// <summary>The active list and whether it is the published China (Alibaba) selection,
        /// captured as one coherent pair.</summary>
        internal static (IReadOnlyList<IPAddress> servers, bool isChina) Snapshot()
        {
            var servers = _current;
            // The field is read once into a local so both values describe the same list.
            return (servers, ReferenceEquals(servers, _alibabaResolvers));
        }
    }
}
