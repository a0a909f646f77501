using Newtonsoft.Json;
using static DorlaTor.Core.Sdp.Models.ChannelConnection;

namespace DorlaTor.Core.Sdp.Models
{
    /*
SessionSecretPair.json
{
  "title": "Session Secret Pair",
  "type": "object",
  "id": "SessionSecretPair",
  "allOf": [{"$ref" : "MessageModel.json"}],
  "properties": {
    "accessKey": { "type":  "string"}, 
    "secretKey": {"type":  "string"},
    "iv": {"type":  "string"},
    "hmac": {"type":  "string"}
  },
  "required": ["accessKey", "secretKey"]
}
    */
    public class SessionSecretPair
    {
        /// <summary>
        /// The schema also lists iv and hmac, but this class does not model them, so they are
        /// dropped on read.
        /// </summary>
        [JsonProperty("accessKey")]
        public string AccessKey { get; set; }

        [JsonProperty("secretKey")]
        public string SecretKey { get; set; }

        /// <summary>
        /// Serializes every field, secretKey included, so any log or string use of this object
        /// carries the secret.
        /// </summary>
        public override string ToString()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this);
        }
    }
}
