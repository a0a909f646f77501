/*
 * Connection request for a network. MessageCode is excluded from the JSON and becomes the message
 * code, and accessType is left out of the body when null. Subclasses add protocol fields.
 */
using Newtonsoft.Json;
using DorlaTor.Core.Resources;
using DorlaTor.Core.Sdp.Models.Patterns;

namespace DorlaTor.Core.Sdp.Models
{
    public class ConnectionRequest : MessageModel
    {
        [JsonProperty("networkId")]
        public string? NetworkId { get; set; }

        [JsonIgnore]
        public SdpCode MessageCode { get; set; }

        [JsonProperty("accessType", NullValueHandling = NullValueHandling.Ignore)]
        public int? AccessType { get; set; }

        public Message ToMessage()
        {
            return ToMessage(MessageCode);
        }
    }
}
