using System;
using System.IO;
using NLog;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Storage;

namespace DorlaTor.Core.SwgAlwaysOn;

/// <summary>
/// Manages user-specific configuration settings.
/// </summary>
public class UserConfigManager : ConfigManagerBase
{
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
    private const string userConfigFileName = "userConfig.json";

    /// <summary>
    /// Replaced only after a successful load or a save; a failed load keeps the previous value.
    /// </summary>
    private UserConfig _userConfig;
    private FileStorage<UserConfig> _userConfigFile;

    public UserConfig UserConfig => _userConfig;

    /// <summary>
    /// Instantiates an instance of the <see cref="UserConfigManager"/> class.
    /// </summary>
    public UserConfigManager()
    {
        _userConfig = new UserConfig
        {
            DeviceId = string.Empty,
            UserId = string.Empty,
            TenantId = string.Empty,
            UserName = string.Empty,
            UserFirstName = string.Empty,
            UserLastName = string.Empty,
            IsWifiSecurityEnabled = false,
            SelectedLanguage = string.Empty
        };
    }

    /// <summary>
    /// Loads the stored user configuration from disk at the specified path.
    /// </summary>
    /// <param name="sid">The user sid.</param>
    /// <returns>
    /// <see langword="true"/> if the configuration has been successfully loaded; Otherwise, <see langword="false"/>.
    /// </returns>
    public override bool LoadConfig(string sid)
    {
        try
        {
            if (string.IsNullOrEmpty(sid))
            {
                _logger.Warn("Unable to load UserConfig from cache, SID value is missing");
                return false;
            }
            
            var path = Path.Combine(DorlaTorProcess.GetSvcAppDataDirectory(), sid, userConfigFileName);
            _logger.Info("UserConfig file path: " + path);
            var file = FileStorage<UserConfig>.ForFile(path);
            
            // The file format is detected before reading, so both fully and partially encrypted
            // files can be loaded.
            bool isFullyEncrypted = file.IsFullyEncrypted(path);
            var decryptedUserConfig = new UserConfigDecrypted();

            if (isFullyEncrypted)
            {
                var encryptedConfig = file.LoadEncrypted();
                decryptedUserConfig.DecryptFullyEncrypted(encryptedConfig);
            }
            else
            {
                var partiallyEncryptedConfig = file.Load();
                decryptedUserConfig.DecryptPartiallyEncrypted(partiallyEncryptedConfig);
            }

            _userConfig = decryptedUserConfig;
            return true;
        }
        catch (Exception e)
        {
            _logger.Error(e, "Failed to load UserConfig");
            return false;
        }
    }

    /// <summary>
    /// Creates an instance of user configuration from user profile.
    /// </summary>
    /// <param name="deviceId">The device ID where the client is running.</param>
    /// <param name="userProfile">The user profile instance.</param>
    /// <param name="selectedLanguage">User selected language.</param>
    /// <returns>An instance of user configuration.</returns>
    public static UserConfig createUserConfig(string deviceId, UserProfile userProfile, string selectedLanguage)
    {
        // userProfile must not be null; a missing AutoWifiSecurity value is read as false.
        return new UserConfig
        {
            UserId = userProfile.UserID,
            TenantId = userProfile.TenantId,
            UserName = userProfile.UserName,
            UserFirstName = userProfile.UserFirstName,
            UserLastName = userProfile.UserLastName,
            DeviceId = deviceId,
            IsWifiSecurityEnabled = userProfile.AutoWifiSecurity?.Value ?? false,
            VersionId = 1,
            SelectedLanguage = selectedLanguage
        };
    }

    /// <summary>
    /// Saves user configuration to disk.
    /// </summary>
    /// <param name="sid">The user sid</param>
    /// <param name="config"> configuration to be saved. </param>
    public override void SaveConfig(string sid, ConfigBase config)
    {
        // The sid is stored and the config cached in memory before the sid is checked, so an empty
        // sid still updates the in-memory config.
        _sid = sid;

        // Throws InvalidCastException if config is not a UserConfig.
        var userConfigToSave = (UserConfig)config;
        _userConfig = userConfigToSave;

        if (!string.IsNullOrEmpty(sid))
        {
            _userConfigFile = FileStorage<UserConfig>.ForFile(Path.Combine(_configDir, sid, userConfigFileName));
            _userConfigFile.IsBackupEnabled = true;

            // A null config gets past the cast but throws ArgumentNullException here, after
            // _userConfig has already been set to null.
            var userConfigEncrypted = new UserConfigEncrypted(userConfigToSave);
            _userConfigFile.Save(userConfigEncrypted.EncryptedContent, true);
        }
        else
        {
            _logger.Warn("Unable to save UserConfig to disk, SID value is missing.");
        }
    }
}
