/*
 * Message model carrying a list of favorite networks as SmbVpnConfig entries.
 */
using Newtonsoft.Json;
using DorlaTor.Core.Sdp.Models.Patterns;
using DorlaTor.Core.WebApiForSmb;

namespace DorlaTor.Core.Sdp.Models
{
	public class Favorite : MessageModel
	{
        [JsonProperty("networks")]
        public SmbVpnConfig[]? Networks { get; set; }
	}
}
