/*
 * Keeps cached configuration for one SID at a time: SWG on/off and rules, user identity and device
 * data, and global settings. The SWG and global configs live as JSON files at
 * <appdata>/<sid>/<name>. Save methods encrypt the string fields through the *Encrypted wrappers,
 * write the file with backup enabled, and update the in-memory fields. Load methods read the file,
 * decrypt it through the *Decrypted wrappers and fill the same fields. Setting Sid reloads
 * everything when the SID changes, and the getters reload lazily from the current SID while their
 * field is empty. Load failures are logged and reported as false, not thrown.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using NLog;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Storage;
using DorlaTor.Core.Store;
using static DorlaTor.Core.Misc.ExceptionHandler;

namespace DorlaTor.Core.SwgAlwaysOnCache
{
    public class CacheService
    {
        #region Definitions

        /// <summary>
        /// File names joined under the app-data directory and the SID folder; for example, SID
        /// "S-1" gives &lt;appdata&gt;/S-1/globalConfig.json.
        /// </summary>
        private const string SwgConfig = "swgConfig.json";
        private const string GlobalConfig = "globalConfig.json";
        private const string UserConfig = "userConfig.json";

        #region Variables

        /// <summary>
        /// Stays true until a SWG cache file is loaded or saved.
        /// </summary>
        private bool _swgEnabled = true;
        private string _swgPolicy = string.Empty;
        private string _userId = string.Empty;
        private string _tenantId = string.Empty;
        private string _deviceId = string.Empty;
        private string _sid = string.Empty;
        /// <summary>
        /// Nullable so the IsWifiSecurityEnabled getter can tell "never loaded" apart from a loaded
        /// false.
        /// </summary>
        private bool? _isWifiSecurityEnabled;

        private FileStorage<GlobalConfigCache> _globalConfigCache;
        private FileStorage<SwgConfigCache> _swgConfigCache;
        private FileStorage<UserConfig> _userConfigCache;

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        #endregion
        
        #region Variables Properties
        
        /// <summary>
        /// Public field behind GlobalConfigCacheValue; reading it directly bypasses the lazy load.
        /// </summary>
        public GlobalConfigCache _globalConfigCacheValue;
        
        public GlobalConfigCache GlobalConfigCacheValue
        {
            get
            {
                // On first read this tries a load for the current SID; if _sid is empty or the
                // load fails, null is returned.
                if (_globalConfigCacheValue == null)
                {
                    loadGlobalConfig(_sid);
                }
                return _globalConfigCacheValue;
            }
            set => _globalConfigCacheValue = value;
        }

        public string Sid
        {
            set
            {
                // Setting the SID that is already held does nothing. _sid advances only when all
                // three loads succeed, so a failed load keeps the old SID and a repeat set with
                // the same value retries.
                if (isLoadConfigRequired(value) && loadConfig(value))
                {
                    _sid = value;
                }
            }
        }

        private bool loadConfig(string sid)
        {
            // Short-circuits in the order user, SWG, global, so the first failure skips the
            // remaining files. Fields filled by the earlier successful loads keep the new SID's
            // values.
            if (!loadUserConfig(sid) || !loadSwgPolicy(sid) || !loadGlobalConfig(sid))
            {
                return false;
            }
            return true;
        }

        #endregion
        #endregion

        #region Private methods

        private bool loadSwgPolicy(string sid)
        {
            try
            {
                if (string.IsNullOrEmpty(sid))
                {
                    _logger.Warn("Unable to load SwgPolicy from cache, SID value is missing");
                    return false;
                }
                // Decryption runs in the SwgConfigCacheDecrypted constructor; any exception from
                // reading or decrypting is caught below.
                var cache = FileStorage<SwgConfigCache>.ForFile(Path.Combine(DorlaTorProcess.GetAppDataDirectory(), sid, SwgConfig)).Load();
                var cacheDecrypted = new SwgConfigCacheDecrypted(cache);
                _swgEnabled = cacheDecrypted.IsEnabled;
                _swgPolicy = cacheDecrypted.Rules;
                return true;
            }
            catch (Exception e)
            {
                _logger.Error(e.Message);
                return false;
            }
        }

        private bool loadUserConfig(string sid)
        {
            try
            {
                if (string.IsNullOrEmpty(sid))
                {
                    _logger.Warn("Unable to load UserConfig from cache, SID value is missing");
                    return false;
                }
                // The file is located through ForSid, not the ForFile path that
                // SaveUserConfigCacheData writes to.
                var cache = FileStorage<UserConfig>.ForSid(sid).Load();
                var cacheDecrypted = new UserConfigDecrypted(cache);
                _userId = cacheDecrypted.UserId;
                _tenantId = cacheDecrypted.TenantId;
                _deviceId = cacheDecrypted.DeviceId;
                _isWifiSecurityEnabled = cacheDecrypted.IsWifiSecurityEnabled;
                return true;
            }
            catch (Exception e)
            {
                _logger.Error(e.Message);
                return false;
            }
        }

        private bool loadGlobalConfig(string sid)
        {
            try
            {
                if (string.IsNullOrEmpty(sid))
                {
                    _logger.Warn("Unable to load GlobalConfig from cache, SID value is missing");
                    return false;
                }
                var cache = FileStorage<GlobalConfigCache>
                    .ForFile(Path.Combine(DorlaTorProcess.GetAppDataDirectory(), sid, GlobalConfig)).Load();
                _globalConfigCacheValue = new GlobalConfigDecrypted(cache);
                return true;

            }
            catch (Exception e)
            {
                _logger.Error(e.Message);
                return false;
            }
        }
        
        #endregion
        
        #region Public methods

        public bool SwgEnabled => _swgEnabled;
        
        /// <summary>
        /// True when no SID is held yet or the given SID differs; for example, _sid "A" with value
        /// "A" gives false, so no reload happens.
        /// </summary>
        private bool isLoadConfigRequired(string currentLoggedSid) => string.IsNullOrEmpty(_sid) || currentLoggedSid != _sid;

        public string GetSwgPolicyFromCache() => _swgPolicy;
        
        public string UserId
        {
            get
            {
                // A reload refreshes all user fields, not only this one. With an empty _sid it
                // only logs a warning, and the value stays empty.
                if (string.IsNullOrEmpty(_userId))
                {
                    loadUserConfig(_sid);
                }

                return _userId;
            }
        }

        public string TenantId
        {
            get
            {
                if (string.IsNullOrEmpty(_tenantId))
                {
                    loadUserConfig(_sid);
                }

                return _tenantId;
            }
        }

        public string DeviceId
        {
            get
            {
                if (string.IsNullOrEmpty(_deviceId))
                {
                    loadUserConfig(_sid);
                }

                return _deviceId;
            }
        }

        public bool IsWifiSecurityEnabled
        {
            get
            {
                if (_isWifiSecurityEnabled == null)
                {
                    loadUserConfig(_sid);
                }

                // If the field is still null after a failed load, the getter returns false.
                return _isWifiSecurityEnabled.GetValueOrDefault();
            }
        }

        public void SaveGlobalConfigCacheData(string sid, GlobalConfigCache globalConfig)
        {
            // Switches the current SID without reloading the other caches, which may still hold
            // values from the previous SID.
            _sid = sid;
            _globalConfigCache = FileStorage<GlobalConfigCache>.ForFile(Path.Combine(DorlaTorProcess.GetAppDataDirectory(),
                sid, GlobalConfig));
            _globalConfigCache.IsBackupEnabled = true;
            var globalConfigEncrypted = new GlobalConfigEncrypted(globalConfig);
            _globalConfigCache.Save(globalConfigEncrypted);
            // Memory keeps the plain config passed in, not the encrypted copy written to disk.
            _globalConfigCacheValue = globalConfig;
        }
        
        /// <summary>
        /// rules is dynamic, so assigning it to the string Rules property is converted at runtime
        /// and throws a binder exception if the value can't become a string.
        /// </summary>
        public void SaveSwgConfigCacheData(string sid, bool enabled, dynamic rules)
        {
            _sid = sid;
            var data = new SwgConfigCache
            {
                IsEnabled = enabled,
                Rules = rules
            };
            _swgConfigCache = FileStorage<SwgConfigCache>.ForFile(Path.Combine(DorlaTorProcess.GetAppDataDirectory(), sid, SwgConfig));
            _swgConfigCache.IsBackupEnabled = true;
            // Rules is the only string property, so it is the only value encrypted; the
            // constructor copies IsEnabled.
            var dataCacheEncrypted = new SwgConfigCacheEncrypted(data);
            _swgConfigCache.Save(dataCacheEncrypted);
            _swgEnabled = enabled;
            _swgPolicy = data.Rules;
        }
        
        private static UserConfig createUserConfig(string deviceId, UserProfile userProfile)
        {
            var userConfig = new UserConfig
            {
                UserId = userProfile.UserID,
                TenantId = userProfile.TenantId,
                UserName = userProfile.UserName,
                UserFirstName = userProfile.UserFirstName,
                UserLastName = userProfile.UserLastName,
                DeviceId = deviceId,
                IsWifiSecurityEnabled = userProfile.AutoWifiSecurity?.Value ?? false
            };
            return userConfig;
        }

        public void SaveUserConfigCacheData(string sid, string deviceId, UserProfile userProfile)
        {
            _sid = sid;
            _userConfigCache = FileStorage<UserConfig>.ForFile(Path.Combine(DorlaTorProcess.GetAppDataDirectory(),
                sid, UserConfig));
            _userConfigCache.IsBackupEnabled = true;
            var userConfig = createUserConfig(deviceId, userProfile);
            var userConfigEncrypted = new UserConfigEncrypted(userConfig);
            _userConfigCache.Save(userConfigEncrypted);
            _userId = userConfig.UserId;
            _tenantId = userConfig.TenantId;
            _deviceId = userConfig.DeviceId;
            _isWifiSecurityEnabled = userConfig.IsWifiSecurityEnabled;
        }
        #endregion
    }
}
