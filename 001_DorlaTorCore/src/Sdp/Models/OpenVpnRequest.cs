/*
 * Protocol-specific connection requests built on ConnectionRequest. The WireGuard request adds the
 * client public key, and the OpenVPN request adds a port and a protocol.
 */
using Newtonsoft.Json;

namespace DorlaTor.Core.Sdp.Models
{
    public class WireGuardConnectionRequest : ConnectionRequest
    {
        [JsonProperty("clientPublicKey")]
        public string? ClientPublicKey { get; set; }
    }

    public class OpenVPNConnectionRequest : ConnectionRequest
    {
        [JsonProperty("port")]
        public int Port { get; set; }

        [JsonProperty("protocol")]
        public string? Protocol { get; set; }
    }
}
