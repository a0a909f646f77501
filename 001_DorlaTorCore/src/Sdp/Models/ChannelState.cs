using Newtonsoft.Json;
using System;
using static DorlaTor.Core.Sdp.Models.ChannelConnection;

namespace DorlaTor.Core.Sdp.Models
{
    /*Channel State
ChannelState.json
{
  "title": "Channel State",
  "id": "ChannelState",
  "type": "object",
  "allOf": [{"$ref" : "MessageModel.json"}],
  "properties": {
    "deviceIdentifier": {"type":  "string"},
    "channelId": {"type":  "string"},
    "resourceId": {"type":  "string"},
    "type": {"type":  "string"},
    "userId": {"type":  "string"},
    "sessionId": {"type":  "string"},
    "tenantId": {"type":  "string"},
    "createdAt": {"type":  "string"},
    "updatedAt": {"type":  "string"}
  }
}
     */
    public class ChannelState
    {
        /// <summary>
        /// The C# name differs from the wire name deviceIdentifier, and only the JsonProperty ties
        /// them together.
        /// </summary>
        [JsonProperty("deviceIdentifier")]
        public string DeviceId { get; set; }

        [JsonProperty("channelId")]
        public string ChannelId { get; set; }

        [JsonProperty("resourceId")]
        public string ResourceId { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("userId")]
        public string UserId { get; set; }

        [JsonProperty("sessionId")]
        public string SessionId { get; set; }

        [JsonProperty("tenantId")]
        public string TenantId { get; set; }

        /// <summary>
        /// The schema types these as strings. Newtonsoft parses them as dates, and a missing value
        /// leaves DateTime.MinValue.
        /// </summary>
        [JsonProperty("createdAt")]
        public DateTime CreatedAt { get; set; }

        [JsonProperty("updatedAt")]
        public DateTime UpdatedAt { get; set; }
    }
}
