/*
 * Message model carrying a single enabled flag for SWG state.
 */
using Newtonsoft.Json;
using DorlaTor.Core.Sdp.Models.Patterns;

namespace DorlaTor.Core.Sdp.Models
{
    public class SWGState : MessageModel
    {
        [JsonProperty("enabled")]
        public bool Enabled { get; set; }
    }
}
