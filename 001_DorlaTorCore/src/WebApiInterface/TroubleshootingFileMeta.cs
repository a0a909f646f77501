/*
 * Sets out the JSON body that the troubleshooting client posts. Each property maps to a lowercase
 * key such as filepath or filename, and the int field is written as a JSON number.
 */
using Newtonsoft.Json;
using System.Reflection;

namespace DorlaTor.Core.WebApiInterface
{
    [Obfuscation(Exclude = true)]
    public class TroubleshootingFileMeta
    {
        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("ticket")]
        public int Ticket { get; set; }

        [JsonProperty("tenant")]
        public string Tenant { get; set; }

        [JsonProperty("filepath")]
        public string FilePath { get; set; }

        [JsonProperty("filename")]
        public string FileName { get; set; }
    }
}
