/*
 * Service connection models, plus the WireGuard tunnel setup built from them.
 * ServiceConnectionBase holds the gateway fields shared by both protocols and normalizes
 * comma-separated CIDR lists so that each IPv4 entry starts at its network address.
 * WireGuardServiceConnection combines its gateway data with a caller-supplied private key to build
 * a WireGuardTunnelConfig, choosing AllowedIPs from the split tunneling flags. The two /1 routes
 * it appends in both branches together cover the whole IPv4 space.
 */
using Newtonsoft.Json;
using DorlaTor.Core.Ipc.Model;
using System;
using System.Linq;
using System.Net;
using System.Text;

namespace DorlaTor.Core.Sdp.Models
{
    public class ServiceConnectionBase
    {
        [JsonProperty("serviceId")]
        public string? ServiceId { get; set; }
        
        [JsonProperty("gatewayRegion")]
        public Region? GatewayRegion { get; set; }

        [JsonProperty("gatewayIp")]
        public string? GatewayIP { get; set; }

        [JsonProperty("gatewayDNS")]
        public string? GatewayDNS { get; set; }

        [JsonProperty("accessKey")]
        public string? AccessKey { get; set; }

        [JsonProperty("customDNSSuffix")]
        public string? CustomDnsSuffix { get; set; }

        /// <summary>
        /// The base leaves this null; each subclass supplies the public IP from its own field.
        /// </summary>
        [JsonIgnore]
        public virtual string? GatewayPublicIp { get; }

        [JsonProperty("port")]
        public int Port { get; set; }

        [JsonProperty("protocol")]
        public string? Protocol { get; set; }

        public static string FixAllowedIPs(string originalAllowedIPs)
        {
            return originalAllowedIPs
                .Split(',')
                .Select(a => a.Contains("/") ? FixAllowedIP(a) : a)
                .Aggregate(new StringBuilder(), (b, a) => b.Append(a).Append(','))
                .ToString()
                .Trim(',');
        }

        public static string FixAllowedIP(string originalAllowedIP)
        {
            try
            {
                var ipParts = originalAllowedIP.Split('/');
                if (ipParts.Length < 2)
                {
                    return originalAllowedIP;
                }

                var suffix = int.Parse(ipParts[1].Trim());
                // Shifting all ones left by 32 minus the prefix keeps the top prefix bits; for
                // example, /24 gives 0xFFFFFF00.
                uint mask = uint.MaxValue << (32 - suffix);

                var bytesOfIp = IPAddress.Parse(ipParts[0].Trim()).GetAddressBytes();
                // Only 4-byte IPv4 addresses are normalized; IPv6 entries are returned as given.
                if (bytesOfIp.Length != 4)
                {
                    return originalAllowedIP;
                }

                var firstIp = new IPAddress((uint)IPAddress.HostToNetworkOrder(
                    (bytesOfIp[0] << 24
                     | bytesOfIp[1] << 16
                     | bytesOfIp[2] << 8
                     | bytesOfIp[3]) & (int)mask
                ));
                // The original prefix text is kept, so only the address part changes.
                return $"{firstIp}/{ipParts[1]}";
            }
            catch (Exception)
            {

                // Any parse failure, such as a non-numeric prefix or a malformed address, returns
                // the entry unchanged.
                return originalAllowedIP;
            }
        }
    }

    public class WireGuardServiceConnection : ServiceConnectionBase
    {
        private const string FIRST_INIT_ROUTE_FOR_WG = "0.0.0.0/1";
        private const string SECOND_INIT_ROUTE_FOR_WG = "128.0.0.0/1";

        [JsonProperty("clientPublicKey")]
        public string? ClientPublicKey { get; set; }

        [JsonProperty("gatewayEndpoint")]
        public string? GatewayEndpoint { get; set; }

        [JsonProperty("gatewayAllowedIP")]
        public string? GatewayAllowedIP { get; set; }

        [JsonProperty("clientAddress")]
        public string? ClientAddress { get; set; }

        [JsonProperty("gatewayPublicKey")]
        public string? GatewayPublicKey { get; set; }

        /// <summary>
        /// For WireGuard the public IP is the endpoint string, which may carry a :port suffix that
        /// WireGuardServiceConnectionState.IpAddress strips off.
        /// </summary>
        [JsonIgnore]
        public override string? GatewayPublicIp => GatewayEndpoint;

        public string FirstInitRouteForWG => FIRST_INIT_ROUTE_FOR_WG;

        public string SecondfInitRouteForWG => SECOND_INIT_ROUTE_FOR_WG;

        private string GetAllowedIps(bool splitTunnelingEnabled, bool exclusionMode)
        {
            if (splitTunnelingEnabled && exclusionMode)
            {
                return $"{FIRST_INIT_ROUTE_FOR_WG}, {SECOND_INIT_ROUTE_FOR_WG}";
            }

            return FixAllowedIPs(GatewayAllowedIP!) + $", {FIRST_INIT_ROUTE_FOR_WG}, {SECOND_INIT_ROUTE_FOR_WG}";
        }

        /// <summary>
        /// PresharedKey is always null, and DNS is taken from the gateway only when
        /// useVpnInterfaceDns is true.
        /// </summary>
        public WireGuardTunnelConfig ToTunnelConfig(string clientPrivateKey, bool allowSplitTunneling, bool stExclusionMode, bool useVpnInterfaceDns)
        {
            return new WireGuardTunnelConfig
            {
                PrivateKey = clientPrivateKey,
                PublicKey = GatewayPublicKey,
                PresharedKey = null,
                Endpoint = GatewayEndpoint,
                AllowedIps = GetAllowedIps(allowSplitTunneling, stExclusionMode),
                Address = ClientAddress,
                Dns = useVpnInterfaceDns ? GatewayDNS : null
            };
        }
    }
}
