/*
 * Region model holding a name and a country code, read from JSON.
 */
using Newtonsoft.Json;

namespace DorlaTor.Core.Sdp.Models
{
    public class Region
    {
        [JsonProperty("name")]
        public string? Name { get; set; }

        [JsonProperty("countryCode")]
        public string? CountryCode { get; set; }
    }
}
