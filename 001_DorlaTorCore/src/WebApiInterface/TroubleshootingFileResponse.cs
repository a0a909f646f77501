/*
 * Wraps the upload reply, whose body object holds the file_path key.
 */
using Newtonsoft.Json;
using System.Reflection;

namespace DorlaTor.Core.WebApiInterface
{
    [Obfuscation(Exclude = true)]
    public class TroubleshootingFileResponse
    {
        [JsonProperty("body")]
        public TroubleshootingFileResponseBody Body { get; set; }
    }
}
