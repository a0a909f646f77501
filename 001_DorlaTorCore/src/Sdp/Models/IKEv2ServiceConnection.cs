/*
 * JSON models for an IKEv2 service connection and its state. The gateway address is exposed as the
 * public IP and the state's IpAddress through overrides; JsonIgnore keeps the computed property
 * out of serialized output. IpAddress reads Connection directly, so it throws
 * NullReferenceException when "serviceConnection" was missing from the JSON.
 */
using Newtonsoft.Json;

namespace DorlaTor.Core.Sdp.Models
{
    public class IKEv2ServiceConnection : ServiceConnectionBase
    {
        [JsonProperty("gatewayIp")]
        public string GatewayIp { get; set; }
        [JsonProperty("networkId")]
        public string NetworkId { get; set; }

        [JsonIgnore]
        public override string GatewayPublicIp
        {
            get { return GatewayIp; }
        }
    }

    public class IKEv2ServiceConnectionState : ServiceConnectionState
    {
        [JsonProperty("serviceConnection")]
        public IKEv2ServiceConnection Connection { get; set; }

        public override string IpAddress => Connection.GatewayIp;
    }
}
