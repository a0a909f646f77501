/*
 * Holds the path returned under file_path. It stays null if the reply leaves that key out.
 */
using Newtonsoft.Json;
using System.Reflection;

namespace DorlaTor.Core.WebApiInterface
{
    [Obfuscation(Exclude = true)]
    public class TroubleshootingFileResponseBody
    {
        [JsonProperty("file_path")]
        public string FilePath { get; set; }
    }
}
