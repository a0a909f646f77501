using Newtonsoft.Json;
using System;
using System.Reflection;

namespace DorlaTor.Core.SwgAlwaysOn
{
    public class SwgConfig : ConfigBase
    {
        [JsonProperty("versionId")]
        public uint VersionId
        {
            get; set;
        }

        [JsonProperty("enabled")]
        public bool IsEnabled
        {
            get; set;
        }

        [JsonProperty("rules")]
        public string Rules
        {
            get; set;
        }
    }

    /// <summary>
    /// Holds the whole serialized config as one encrypted string; only IsEnabled stays readable as
    /// a property.
    /// </summary>
    public class SwgConfigEncrypted : SwgConfig
    {
        public string EncryptedContent
        {
            get; private set;
        }

        public SwgConfigEncrypted(SwgConfig config)
        {
            if(config != null)
            {
                this.IsEnabled = config.IsEnabled;
                // Serializes the full input, including its IsEnabled and VersionId, before
                // encrypting.
                var serialized = JsonConvert.SerializeObject(config);
                EncryptedContent = this.EncryptAllContent<SwgConfig>(serialized);
            }
            else
            {
                throw new ArgumentNullException("config");
            }
        }
    }

    /// <summary>
    /// Fills itself from either a whole-file encrypted payload or a config whose string fields are
    /// individually encrypted.
    /// </summary>
    public class SwgConfigDecrypted : SwgConfig
    {
        public void DecryptFullyEncrypted(string encryptedConfig)
        {
            if(String.IsNullOrEmpty(encryptedConfig))
            {
                throw new ArgumentNullException("encryptedConfig");
            }

            var config = this.DecryptAllContent<SwgConfig>(encryptedConfig);
            // Copies every writable public property, so properties added to SwgConfig later are
            // picked up here as well.
            foreach (PropertyInfo property in typeof(SwgConfig).GetProperties())
            {
                if (property.CanWrite)
                {
                    property.SetValue(this, property.GetValue(config));
                }
            }

            // IsEnabled is already copied by the loop above; reassigning it has no further effect.
            this.IsEnabled = config.IsEnabled;
        }

        public void DecryptPartiallyEncrypted(SwgConfig encryptedConfig)
        {
            if(encryptedConfig != null)
            {
                this.DecryptAllStrings(encryptedConfig);
                // IsEnabled is copied separately from the string decryption step.
                this.IsEnabled = encryptedConfig.IsEnabled;
            }
            else
            {
                throw new ArgumentNullException("encryptedConfig");
            }
        }
    }
}
