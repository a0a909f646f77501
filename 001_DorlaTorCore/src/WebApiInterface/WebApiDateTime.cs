using System;
using Newtonsoft.Json;

namespace DorlaTor.Core.WebApiInterface
{
    /// <summary>
    /// A date the web API sends as an object holding its ISO 8601 text.
    /// </summary>
    internal class WebApiDateTime
    {
        [JsonProperty("iso")]
        public DateTime Iso { get; set; }

        public static explicit operator DateTime(WebApiDateTime value) => value.Iso;
    }
}
