/*
 * Connection close message. Only serviceId goes into the JSON body; MessageCode is excluded and
 * used by ToMessage as the message's code.
 */
using Newtonsoft.Json;
using DorlaTor.Core.Resources;
using DorlaTor.Core.Sdp.Models.Patterns;

namespace DorlaTor.Core.Sdp.Models
{
    public class ConnectionClose : MessageModel
    {
        [JsonIgnore]
        public SdpCode MessageCode { get; set; }

        [JsonProperty("serviceId")]
        public string? ServiceId { get; set; }

        public Message ToMessage()
        {
            return ToMessage(MessageCode);
        }
    }
}
