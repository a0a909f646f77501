/*
 * Message model that names a single network by its networkId.
 */
using Newtonsoft.Json;
using DorlaTor.Core.Sdp.Models.Patterns;

namespace DorlaTor.Core.Sdp.Models
{
    public class Network : MessageModel
    {
        [JsonProperty("networkId")]
        public string? NetworkId { get; set; }
    }
}
