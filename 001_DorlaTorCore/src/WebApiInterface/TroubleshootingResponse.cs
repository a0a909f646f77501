/*
 * Maps the service's JSON reply, with statusCode read as an integer and body as a nested object
 * that holds a message.
 */
using Newtonsoft.Json;
using System.Reflection;

namespace DorlaTor.Core.WebApiInterface
{
    [Obfuscation(Exclude = true)]
    public class TroubleshootingResponse
    {
        [JsonProperty("statusCode")]
        public int StatusCode { get; set; }

        [JsonProperty("body")]
        public TroubleshootingResponseBody Body { get; set; }
    }
}
