/*
 * Holds the public, recommended and nearest VPN configs read from JSON, with each item built as a
 * LorrevexVpnConfig by the creation converter. It also holds a Private set that JSON never fills.
 */
using Newtonsoft.Json;
using DorlaTor.Core.WebApiInterface;
using System.Collections.Generic;

namespace DorlaTor.Core.WebApiForLorrevex
{
    internal class LorrevexVpnConfigs : IVpnConfigs, IUserSpecific
    {
        [JsonProperty(ItemConverterType = typeof(LorrevexVpnConfigCreationConverter), NullValueHandling = NullValueHandling.Ignore)]
        public List<IVpnConfig> Public { get; set; } = new List<IVpnConfig>();
        [JsonIgnore]
        public HashSet<IVpnConfig> Private { get; set; } = new HashSet<IVpnConfig>(VpnConfigEqualityComparer.Instance);
        [JsonProperty(ItemConverterType = typeof(LorrevexVpnConfigCreationConverter), NullValueHandling = NullValueHandling.Ignore)]
        public HashSet<IVpnConfig> Recommended { get; set; } = new HashSet<IVpnConfig>(VpnConfigEqualityComparer.Instance);
        [JsonConverter(typeof(LorrevexVpnConfigCreationConverter))]
        public IVpnConfig Nearest { get; set; }
        public string Username { get; set; }

        /// <summary>
        /// Hands this object to the cache along with a selector that calls AllConfigs.
        /// </summary>
        public void UpdateCache(IVpnConfigsCache cache)
        {
            cache.UpdateCachedConfigs(this, c => c.AllConfigs());
        }
    }
}
