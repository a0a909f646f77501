/*
 * OpenVPN service connection that adds a networkId and reports its gateway IP as the public IP.
 */
using Newtonsoft.Json;

namespace DorlaTor.Core.Sdp.Models
{
    public class OpenVpnServiceConnection : ServiceConnectionBase
    {
        [JsonProperty("networkId")]
        public string? NetworkId { get; set; }

        [JsonIgnore]
        public override string? GatewayPublicIp => GatewayIP;
    }
}
