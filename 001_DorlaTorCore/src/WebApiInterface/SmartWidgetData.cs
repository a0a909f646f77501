/*
 * Holds a widget's image, title, subtitle and link text as read from or written to JSON.
 */
using System.Reflection;
using Newtonsoft.Json;

namespace DorlaTor.Core.WebApiInterface
{
    [Obfuscation(Exclude = true)]
    public class SmartWidgetData
    {
        [JsonProperty("image")]
        public string Image { get; set; }
        [JsonProperty("title")]
        public string Title { get; set; }
        [JsonProperty("subtitle")]
        public string Subtitle { get; set; }
        [JsonProperty("link_text", NullValueHandling = NullValueHandling.Ignore)]
        public string LinkText { get; set; }
        [JsonProperty("link")]
        public string Link { get; set; }
        /// <summary>
        /// The second key "linktext" reads and writes the same LinkText, so either spelling in the
        /// JSON fills it, and both keys are skipped when null.
        /// </summary>
        [JsonProperty("linktext", NullValueHandling = NullValueHandling.Ignore)]
        public string SmbLinkText { get { return LinkText; }set { LinkText = value; } }
    }
}
