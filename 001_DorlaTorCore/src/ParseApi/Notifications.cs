/*
 * Holds top and bottom notification texts, links and bold texts, bound by Json.NET from lowercase
 * JSON keys. Each part is a plain settable string with no checking.
 */
namespace DorlaTor.Core.ParseApi
{
    using Newtonsoft.Json;

    public class Notifications
    {
        [JsonProperty("bottomtext")]
        public string BottomText { get; set; }

        [JsonProperty("bottomlink")]
        public string BottomLink { get; set; }

        [JsonProperty("bottomtextbold")]
        public string BottomTextBold { get; set; }

        [JsonProperty("toptext")]
        public string TopText { get; set; }

        [JsonProperty("toplink")]
        public string TopLink { get; set; }

        [JsonProperty("toptextbold")]
        public string TopTextBold { get; set; }
    }
}
