/*
 * Channel status message that carries the trusted-network state. That state is serialized using
 * the fields of its concrete subclass.
 */
using Newtonsoft.Json;
using DorlaTor.Core.Sdp.Models.Patterns;

namespace DorlaTor.Core.Sdp.Models
{
    public class ChannelStatusRequest : MessageModel
    {
        [JsonProperty("trustedNetwork")]
        public NetworkStatusBase? TrustedNetwork { get; set; }
    }
}
