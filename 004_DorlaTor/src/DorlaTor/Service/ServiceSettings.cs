/*
 * Holds the service's persisted settings as one shared instance, read once from
 * config/serviceSettings.json under the application base directory when the class is first used.
 * Each setter ignores a value equal to the current one. Otherwise it stores the value and sets
 * IsChanged, whose callback immediately writes the whole object back to the file. That write
 * happens only after loading has finished and only when this class lives in an assembly whose name
 * ends with ".Service". Reading uses a resolver that also maps non-public fields, while saving
 * uses Json.NET's default contract. A non-null enforced SSID list overrides the user's
 * trusted-network settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using NLog;

namespace DorlaTor.Service
{
    [System.Reflection.Obfuscation(Exclude = true)]
    public class ServiceSettings : INotifyPropertyChanged
    {
        /// <summary>
        /// Computed from the assembly containing this class, not from the host process; when false,
        /// changes stay in memory and IsChanged stays true.
        /// </summary>
        private static readonly bool CanWriteToFile = Assembly.GetExecutingAssembly().GetName().Name.EndsWith(".Service");
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Used only by Load: it allows the private constructor, maps members through the resolver
        /// below and drops reference loops.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSerializerSettings = new JsonSerializerSettings
        {
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
            ContractResolver = new SettingsReaderContractResolver(),
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
        };
        private readonly object syncRoot = new object();
        /// <summary>
        /// False while the constructor and deserialization run setters, which keeps those
        /// assignments from triggering a save.
        /// </summary>
        private bool initialized;
        private bool _autoWifiSecEnabled = true;
        private string[] _addedRoutes;
        /// <summary>
        /// Stored under the public name, so the file key matches the property, which is itself
        /// marked JsonIgnore.
        /// </summary>
        [JsonProperty("TrustedSsids")]
        private string[] _trustedSsids;
        private string[] _enforcedTrustedSsids;
        [JsonProperty("TrustedSsidsEnabled")]
        private bool _trustedSsidsEnabled;
        private JToken defaultRouteBackup;
        private bool isChanged;
        private bool? isNetworkKillSwitchEnabled;
        private TimeSpan? rasReconnectDelay;
        private bool? isLocalPrinterConnectionAllowed;
        private bool? dnsLeakFixEnabled;

        private static readonly string ConfigurationDirectoryPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config");
        private static readonly string ConfigurationFilePath = Path.Combine(ConfigurationDirectoryPath, "serviceSettings.json");

        public event PropertyChangedEventHandler PropertyChanged;

        public static ServiceSettings Instance { get; private set; }

        //Windows Auto Security. default value true.
        public bool AutoWifiSecEnabled
        {
            get => _autoWifiSecEnabled;
            set
            {
                if (_autoWifiSecEnabled == value)
                {
                    return;
                }

                _autoWifiSecEnabled = value;
                IsChanged = true;
                OnPropertyChanged(nameof(AutoWifiSecEnabled));
            }
        }

        public JToken DefaultRouteBackup
        {
            get => defaultRouteBackup;
            set
            {
                if (Equals(defaultRouteBackup, value))
                {
                    return;
                }

                defaultRouteBackup = value;
                IsChanged = true;
                OnPropertyChanged(nameof(DefaultRouteBackup));
            }
        }

        public string[] AddedRoutes
        {
            get => _addedRoutes;
            set
            {
                // Arrays compare by reference here, so assigning a new array with the same
                // contents still counts as a change and causes a save; null is stored as an empty
                // array.
                if (Equals(_addedRoutes, value))
                {
                    return;
                }

                _addedRoutes = value ?? new string[0];
                IsChanged = true;
                OnPropertyChanged(nameof(AddedRoutes));
            }
        }

        //Enable/Disable Trusted Network Management.
        [JsonIgnore]
        public bool TrustedSsidsEnabled
        {
            // Any non-null enforced list, even an empty one, forces this to true. The setter
            // changes only the user flag, so setting false while a list is enforced still leaves
            // the getter true.
            get => _enforcedTrustedSsids != null || _trustedSsidsEnabled;
            set
            {
                if (_trustedSsidsEnabled == value)
                {
                    return;
                }

                _trustedSsidsEnabled = value;
                IsChanged = true;
                OnPropertyChanged(nameof(TrustedSsidsEnabled));
            }
        }

        //List of Ssids for Trusted Networks.
        [JsonIgnore]
        public string[] TrustedSsids
        {
            // The enforced list replaces the user's list entirely rather than being merged with
            // it.
            get => _enforcedTrustedSsids ?? _trustedSsids;
            set
            {
                if (Equals(_trustedSsids, value))
                {
                    return;
                }

                _trustedSsids = value ?? new string[0];
                IsChanged = true;
                OnPropertyChanged(nameof(TrustedSsids));
            }
        }

        //Ssid(s) of wifi network where vpn MUST NOT be connected to.
        public string[] EnforcedTrustedSsids
        {
            get => _enforcedTrustedSsids;
            set
            {
                if (Equals(_enforcedTrustedSsids, value))
                {
                    return;
                }

                // Unlike TrustedSsids, null is kept and means nothing is enforced; both dependent
                // getters read this field, so all three names are notified.
                _enforcedTrustedSsids = value;
                IsChanged = true;
                OnPropertyChanged(nameof(TrustedSsidsEnabled));
                OnPropertyChanged(nameof(TrustedSsids));
                OnPropertyChanged(nameof(EnforcedTrustedSsids));
            }
        }

        [JsonIgnore]
        public bool IsChanged
        {
            get => isChanged;
            // Changing this runs OnIsChangedChanged first, which may save and reset the flag. In
            // the service assembly, a setter sets true, Save writes the file and sets false
            // (raising IsChanged), and then the outer IsChanged notification fires. As a result,
            // listeners see IsChanged false after each change.
            set
            {
                if (isChanged == value)
                {
                    return;
                }

                isChanged = value;
                OnIsChangedChanged();
                OnPropertyChanged(nameof(IsChanged));
            }
        }

        /// <summary>
        /// Null is left out of the file, so an unset option stays absent and readers such as
        /// Service fall back to their own defaults.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? IsNetworkKillSwitchEnabled
        {
            get => isNetworkKillSwitchEnabled;
            set
            {
                if (Equals(isNetworkKillSwitchEnabled, value))
                {
                    return;
                }

                isNetworkKillSwitchEnabled = value;
                IsChanged = true;
                OnPropertyChanged(nameof(IsNetworkKillSwitchEnabled));
            }
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public TimeSpan? RasReconnectDelay
        {
            get => rasReconnectDelay;
            set
            {
                if (Equals(rasReconnectDelay, value))
                {
                    return;
                }

                rasReconnectDelay = value;
                IsChanged = true;
                OnPropertyChanged(nameof(RasReconnectDelay));
            }
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? IsLocalPrinterConnectionAllowed
        {
            get => isLocalPrinterConnectionAllowed;
            set
            {
                if (Equals(isLocalPrinterConnectionAllowed, value))
                {
                    return;
                }

                isLocalPrinterConnectionAllowed = value;
                IsChanged = true;
                OnPropertyChanged(nameof(IsLocalPrinterConnectionAllowed));
            }
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? DnsLeakFixEnabled
        {
            get => dnsLeakFixEnabled;
            set
            {
                if (Equals(dnsLeakFixEnabled, value))
                {
                    return;
                }

                dnsLeakFixEnabled = value;
                IsChanged = true;
                OnPropertyChanged(nameof(DnsLeakFixEnabled));
            }
        }

        static ServiceSettings()
        {
            // IsChanged is cleared before initialized is set, so clearing it cannot save, and
            // later changes start from a clean flag.
            Instance = Load();
            Instance.IsChanged = false;
            Instance.initialized = true;
        }

        private ServiceSettings()
        {
            // These assignments go through the setters, but with initialized still false no save
            // happens; deserialization then overwrites these values.
            AddedRoutes = new string[0];
            TrustedSsids = new string[0];
        }

        private void Save()
        {
            lock (syncRoot)
            {
                // Called without JsonSerializerSettings, so the custom resolver does not apply.
                // Public properties not marked JsonIgnore and the two attributed private fields
                // are written, and nullable options are omitted when null.
                var config = JsonConvert.SerializeObject(this);
                Directory.CreateDirectory(ConfigurationDirectoryPath);
                File.WriteAllText(ConfigurationFilePath, config);
                // Resetting the flag re-arms saving, since IsChanged reacts only when its value
                // actually flips.
                IsChanged = false;
            }
        }

        private static ServiceSettings Load()
        {
            // A missing file, a JSON literal null and a JsonException all yield a fresh default
            // instance.
            if (!File.Exists(ConfigurationFilePath))
            {
                return new ServiceSettings();
            }

            var settings = File.ReadAllText(ConfigurationFilePath);
            Logger.Info(settings);
            try
            {
                var jsonSettings = JsonConvert.DeserializeObject<ServiceSettings>(settings, JsonSerializerSettings);
                return jsonSettings ?? new ServiceSettings();
            }
            catch (JsonException ex)
            {
                Logger.Error(ex, "Failed to read service settings");
                return new ServiceSettings();
            }
        }

        public void OnIsChangedChanged()
        {
            // No save happens on a reset to false, before the static constructor finishes, or from
            // an assembly not named for the service.
            if (IsChanged && initialized && CanWriteToFile)
            {
                Save();
            }
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private class SettingsReaderContractResolver : DefaultContractResolver
        {
            /// <summary>
            /// Maps every instance property and field, public or not, then drops members marked
            /// ignored and forces the rest to be readable and writable, so Load can fill private
            /// fields and setters directly.
            /// </summary>
            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                var properties = type.GetProperties(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)
                    .Select(p => CreateProperty(p, memberSerialization))
                    .Union(type.GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)
                    .Select(f => CreateProperty(f, memberSerialization)))
                    .Where(p => !p.Ignored).ToList();

                properties.ForEach(p =>
                {
                    p.Writable = true;
                    p.Readable = true;
                });
                return properties;
            }
        }
    }
}
