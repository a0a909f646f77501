/*
 * Holds the reply's message string from the JSON key message. It is null when the reply leaves
 * that key out.
 */
using Newtonsoft.Json;
using System.Reflection;

namespace DorlaTor.Core.WebApiInterface
{
    [Obfuscation(Exclude = true)]
    public class TroubleshootingResponseBody
    {
        [JsonProperty("message")]
        public string Message { get; set; }
    }
}
