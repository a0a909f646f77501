using System;
using Newtonsoft.Json;
using DorlaTor.Core.Storage;

namespace DorlaTor.Core.SwgAlwaysOn;

/// <summary>
/// Configuration model for uninstall keys used by C++ services.
/// </summary>
public class UninstallKeyConfig : ConfigBase
{
    /// <summary>
    /// Configuration filename for uninstall keys.
    /// </summary>
    public const string FileName = "uninstallKeyConfig.json";

    /// <summary>
    /// True Always-On uninstall confirmation preshared key.
    /// </summary>
    [JsonProperty("trueAlwaysOnConfirmationPresharedKey")]
    public string TrueAlwaysOnConfirmationPresharedKey { get; set; }
    
    /// <summary>
    /// Block uninstall confirmation preshared key.
    /// </summary>
    [JsonProperty("blockUninstallConfirmationPresharedKey")]
    public string BlockUninstallConfirmationPresharedKey { get; set; }
}

/// <summary>
/// Encrypted uninstall key configuration.
/// </summary>
public class UninstallKeyConfigEncrypted : UninstallKeyConfig
{
    public string EncryptedContent { get; private set; }

    public UninstallKeyConfigEncrypted(UninstallKeyConfig config)
    {
        if (config == null)
        {
            throw new ArgumentNullException(nameof(config));
        }

        // Serialize entire config as JSON, then encrypt it
        var jsonContent = JsonConvert.SerializeObject(config);
        // The whole object is serialised first, so the encrypted content carries both keys
        // together and never one field at a time.
        EncryptedContent = EncryptAllContent<UninstallKeyConfig>(jsonContent);
    }
}

/// <summary>
/// Decrypted uninstall key configuration.
/// </summary>
public class UninstallKeyConfigDecrypted : UninstallKeyConfig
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

        // Missing fields in the decrypted JSON become null on this instance.
        var decryptedTemp = DecryptAllContent<UninstallKeyConfig>(encryptedConfig);
        TrueAlwaysOnConfirmationPresharedKey = decryptedTemp.TrueAlwaysOnConfirmationPresharedKey;
        BlockUninstallConfirmationPresharedKey = decryptedTemp.BlockUninstallConfirmationPresharedKey;
    }
}
