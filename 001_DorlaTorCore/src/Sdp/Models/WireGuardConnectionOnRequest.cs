/*
 * Message model whose serviceId, channelState and serviceConnection are all plain strings. None of
 * them is parsed any further here.
 */
using Newtonsoft.Json;
using DorlaTor.Core.Sdp.Models.Patterns;

namespace DorlaTor.Core.Sdp.Models
{
    public class WireGuardConnectionOnRequest : MessageModel
    {
        [JsonProperty("serviceId")]
        public string? ServiceId { get; set; }

        [JsonProperty("channelState")]
        public string? ChannelState { get; set; }

        [JsonProperty("serviceConnection")]
        public string? ServiceConnection { get; set; }
    }
}
