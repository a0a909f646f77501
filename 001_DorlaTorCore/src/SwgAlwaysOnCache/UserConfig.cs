/*
 * Describes cached user identity and device data under JSON names. The Encrypted and Decrypted
 * subclasses build copies in which all six strings are protected or unprotected and the Wi-Fi flag
 * is copied directly.
 */
using Newtonsoft.Json;
using DorlaTor.Core.Misc;

namespace DorlaTor.Core.SwgAlwaysOnCache
{
    public class UserConfig : ConfigCacheBase
    {
        [JsonProperty("userId")]
        public string UserId { get; set; }

        [JsonProperty("tenantId")]
        public string TenantId { get; set; }

        [JsonProperty("userName")] 
        public string UserName { get; set; }

        [JsonProperty("userFirstName")] 
        public string UserFirstName { get; set; }

        [JsonProperty("userLastName")] 
        public string UserLastName { get; set; }

        [JsonProperty("deviceId")]
        public string DeviceId { get; set; }

        /// <summary>
        /// This is the only non-string property, so EncryptAllStrings and DecryptAllStrings skip
        /// it.
        /// </summary>
        [JsonProperty("isWifiSecurityEnabled")] 
        public bool IsWifiSecurityEnabled { get; set; }
    }
    
    public class UserConfigEncrypted : UserConfig
    {
        public UserConfigEncrypted(UserConfig config)
        {
            EncryptAllStrings(config);
            // Copied explicitly; without this line the saved copy would always store false.
            IsWifiSecurityEnabled = config.IsWifiSecurityEnabled;
        }
    }
    
    public class UserConfigDecrypted : UserConfig
    {
        public UserConfigDecrypted(UserConfig config)
        {
            DecryptAllStrings(config);
            // Copied explicitly, for the same reason as on the encrypt side.
            IsWifiSecurityEnabled = config.IsWifiSecurityEnabled;
        }
    }
}
