/*
 * Holds the SWG enabled flag and the rules text; the subclasses build copies whose rules string is
 * protected or unprotected.
 */
using Newtonsoft.Json;

namespace DorlaTor.Core.SwgAlwaysOnCache
{
    public class SwgConfigCache : ConfigCacheBase
    {
        [JsonProperty("enabled")]
        public bool IsEnabled { get; set; }
        
        [JsonProperty("rules")] 
        public string Rules { get; set; }
    }

    public class SwgConfigCacheEncrypted : SwgConfigCache
    {
        public SwgConfigCacheEncrypted(SwgConfigCache config)
        {
            EncryptAllStrings(config);
            // The base helpers touch only strings, so the flag is copied by hand; without this it
            // would default to false.
            IsEnabled = config.IsEnabled;
        }
    }
    
    public class SwgConfigCacheDecrypted : SwgConfigCache
    {
        public SwgConfigCacheDecrypted(SwgConfigCache config)
        {
            DecryptAllStrings(config);
            IsEnabled = config.IsEnabled;
        }
    }
}
