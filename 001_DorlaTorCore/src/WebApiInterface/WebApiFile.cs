using Newtonsoft.Json;

namespace DorlaTor.Core.WebApiInterface
{
    /// <summary>
    /// A file the web API stores, such as a location's flag icon.
    /// </summary>
    public class WebApiFile
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }
    }
}
