/*
 * Defines the global configuration stored on disk under its JSON names. Two subclasses build an
 * encrypted or a decrypted copy of a given config. All four properties are strings, so every field
 * passes through protection.
 */
using Newtonsoft.Json;

namespace DorlaTor.Core.SwgAlwaysOnCache
{
    public class GlobalConfigCache : ConfigCacheBase
    {
        [JsonProperty("swg_cu_address")]
        public string SwgCuAddress { get; set; }
        
        [JsonProperty("link_kb")]
        public string KnowledgeBaseUrl { get; set; }
        
        [JsonProperty("link_live_chat")]
        public string LiveChatUrl { get; set; }
        
        [JsonProperty("trueAlwaysOnConfirmationPresharedKey")]
        public string TrueAlwaysOnConfirmationPresharedKey { get; set; }
    }
    
    public class GlobalConfigEncrypted : GlobalConfigCache
    {
        /// <summary>
        /// The new instance holds protected values for all four strings, and the argument is left
        /// unchanged.
        /// </summary>
        public GlobalConfigEncrypted(GlobalConfigCache config)
        {
            EncryptAllStrings(config);
        }
    }
    
    public class GlobalConfigDecrypted : GlobalConfigCache
    {
        public GlobalConfigDecrypted(GlobalConfigCache config)
        {
            DecryptAllStrings(config);
        }
    }
}
