using DorlaTor.Core.Storage;
using NLog;
using System.IO;
using System;

namespace DorlaTor.Core.SwgAlwaysOn
{
    public class SwgConfigManager : ConfigManagerBase
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private const string swgConfigFileName = "swgConfig.json";
        private SwgConfig _swgConfig;
        private FileStorage<SwgConfig> _swgConfigFile;

        public SwgConfig SwgConfig
        {
            get
            {
                return _swgConfig;
            }
        }

        public SwgConfigManager()
        {
            _swgConfig = new SwgConfig()
            {
                IsEnabled = false,
                Rules = string.Empty,
                VersionId = 1
            };
        }

        /// <summary>
        /// Returns false instead of throwing: missing SID or any read or decrypt error leaves the
        /// current config in place.
        /// </summary>
        public override bool LoadConfig(string sid)
        {
            try
            {
                if(string.IsNullOrEmpty(sid))
                {
                    _logger.Warn("Unable to load SwgPolicy from cache, SID value is missing");
                    return false;
                }

                // Config lives per user, under a folder named by the SID within the config
                // directory.
                var filePath = Path.Combine(_configDir, sid, swgConfigFileName);
                var helper = FileStorage<SwgConfig>.ForFile(filePath);
                // The file format decides the path: whole-file encrypted content or a partially
                // encrypted JSON object.
                var isFullyEncrypted = helper.IsFullyEncrypted(filePath);
                var swgConfigInMemory = new SwgConfigDecrypted();

                if (isFullyEncrypted)
                {
                    var encryptedContent = helper.LoadEncrypted();
                    swgConfigInMemory.DecryptFullyEncrypted(encryptedContent);
                }
                else
                {
                    var swgConfigInFile = helper.Load();
                    swgConfigInMemory.DecryptPartiallyEncrypted(swgConfigInFile);
                }

                // Assigned only after a full successful decrypt, so a failure never leaves a
                // half-filled config active.
                _swgConfig = swgConfigInMemory;
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to load SwgConfig");
                return false;
            }
        }

        /// <summary>
        /// In-memory config and version are updated even when the SID is empty and nothing is
        /// written.
        /// </summary>
        public override void SaveConfig(string sid, ConfigBase config)
        {
            this._sid = sid;
            var swgConfig = (SwgConfig)config;
            // Overwrites any VersionId the caller set with the manager's own version.
            swgConfig.VersionId = this._versionId;
            _swgConfig = swgConfig;

            if (!string.IsNullOrEmpty(sid))
            {
                // Create file object
                _swgConfigFile = FileStorage<SwgConfig>.ForFile(Path.Combine(_configDir, sid, swgConfigFileName));
                // Backup enabled before saving so the previous file is kept when it is replaced.
                _swgConfigFile.IsBackupEnabled = true;

                // Encrypt and serialize config
                var swgConfigEncrypted = new SwgConfigEncrypted(swgConfig);

                // Save to disk
                _swgConfigFile.Save(swgConfigEncrypted.EncryptedContent, false);
            }
            else
            {
                _logger.Warn("Unable to save SwgConfig to disk, SID value is missing.");
            }
        }
    }
}
