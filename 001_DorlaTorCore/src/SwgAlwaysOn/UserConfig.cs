using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using DorlaTor.Core.Ipc.Model;
using System.Reflection;

namespace DorlaTor.Core.SwgAlwaysOn;

/// <summary>
/// Configuration model for user-specific settings.
/// </summary>
public class UserConfig : ConfigBase
{
    /// <summary>
    /// Configuration version identifier.
    /// </summary>
    [JsonProperty("versionId")]
    public uint VersionId { get; set; }

    /// <summary>
    /// User ID.
    /// </summary>
    [JsonProperty("userId")]
    public string UserId { get; set; }

    /// <summary>
    /// Tenant ID.
    /// </summary>
    [JsonProperty("tenantId")]
    public string TenantId { get; set; }

    /// <summary>
    /// Name of the user.
    /// </summary>
    [JsonProperty("userName")]
    public string UserName { get; set; }
    
    /// <summary>
    /// User first name.
    /// </summary>
    [JsonProperty("userFirstName")]
    public string UserFirstName { get; set; }
    
    /// <summary>
    /// User last name.
    /// </summary>
    [JsonProperty("userLastName")]
    public string UserLastName { get; set; }

    /// <summary>
    /// Unique identifier for the device.
    /// </summary>
    [JsonProperty("deviceId")]
    public string DeviceId { get; set; }

    /// <summary>
    /// Indicates whether WiFi security is enabled.
    /// </summary>
    [JsonProperty("isWifiSecurityEnabled")]
    public bool IsWifiSecurityEnabled { get; set; }
    
    /// <summary>
    /// The selected language for the user interface.
    /// </summary>
    [JsonProperty("selectedLanguage")]
    public string SelectedLanguage { get; set; }
}

/// <summary>
/// Encrypted user configuration.
/// </summary>
public class UserConfigEncrypted : UserConfig
{
    public string EncryptedContent { get; private set; }

    public UserConfigEncrypted(UserConfig config)
    {
        if (config != null)
        {
            // The WiFi flag is also set in plain form on this object, while the other fields stay
            // unset and appear only in EncryptedContent.
            IsWifiSecurityEnabled = config.IsWifiSecurityEnabled;
            // Serialize entire config as JSON, then encrypt it
            var jsonContent = JsonConvert.SerializeObject(config);
            EncryptedContent = EncryptAllContent<UserConfig>(jsonContent);
        }
        else
        {
            throw new ArgumentNullException(nameof(config));
        }
    }
}

/// <summary>
/// Decrypted user configuration.
/// </summary>
public class UserConfigDecrypted : UserConfig
{
    /// <summary>
    /// Decrypts and populates data from a fully encrypted file.
    /// </summary>
    public void DecryptFullyEncrypted(string encryptedConfig)
    {
        if (string.IsNullOrEmpty(encryptedConfig))
        {
            throw new ArgumentNullException(nameof(encryptedConfig));
        }

        // Decrypt the content and deserialize it entirely
        var decrypted = DecryptAllContent<UserConfig>(encryptedConfig);

        // Copy all properties from decrypted temp object to this object manually
        foreach (var prop in typeof(UserConfig).GetProperties())
        {
            if (prop.CanWrite)
            {
                prop.SetValue(this, prop.GetValue(decrypted));
            }
        }

        // Explicitly set the WiFi security flag
        IsWifiSecurityEnabled = decrypted.IsWifiSecurityEnabled;
    }

    /// <summary>
    /// Decrypts sensitive data from a partially encrypted config.
    /// </summary>
    public void DecryptPartiallyEncrypted(UserConfig encryptedConfig)
    {
        if (encryptedConfig != null)
        {
            // Used for the older partially encrypted format, where only the string fields are
            // encrypted and the bool is stored plainly.
            DecryptAllStrings(encryptedConfig);
            IsWifiSecurityEnabled = encryptedConfig.IsWifiSecurityEnabled;
        }
        else
        {
            throw new ArgumentNullException(nameof(encryptedConfig));
        }
    }
}
