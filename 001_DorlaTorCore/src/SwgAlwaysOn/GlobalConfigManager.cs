using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using NLog;
using Newtonsoft.Json;
using DorlaTor.Core.Configuration;
using DorlaTor.Core.Storage;
using ConfigManager = ConfigManagerApi.Constants;

namespace DorlaTor.Core.SwgAlwaysOn;

/// <summary>
/// Manages global configuration settings that apply across all applications and clients.
/// </summary>
public class GlobalConfigManager : ConfigManagerBase
{
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
    private readonly object _configLock = new();

    /// <summary>
    /// Several handlers under one key are combined into a single multicast delegate.
    /// </summary>
    private readonly ConcurrentDictionary<string, Action<bool>> _featureFlagSubscribers;
    private readonly ConcurrentDictionary<string, Action<GlobalConfig, GlobalConfig>> _propertySubscribers;
    private readonly ConcurrentDictionary<(string, Delegate), Action<GlobalConfig, GlobalConfig>> _propertyWrappers = new();
    private readonly ConfigurationManager _configurationManager;
    private readonly IGlobalConfigMachineSnapshotStore _machineSnapshotStore;
    private GlobalConfig _currentGlobalConfig;
    private bool _isInitialized;
    /// <summary>
    /// Set only by a live push; once set, LoadConfig never replaces the in-memory config from disk.
    /// </summary>
    private bool _hasLivePolicy;
    /// <summary>
    /// True only when the current config came from a real apply and not from a fallback seed; it
    /// decides whether BackendConfigApplied fires.
    /// </summary>
    private bool _hasBackendConfig;
    /// <summary>
    /// Stays null until the first coherent apply, so callers can tell that nothing has been applied
    /// from an empty flag set.
    /// </summary>
    private IReadOnlySet<string> _lastBackendFeatureFlags;

    public GlobalConfig GlobalConfig
    {
        get
        {
            lock (_configLock)
            {
                return _currentGlobalConfig;
            }
        }
    }

    /// <summary>
    /// Raised after each backend config apply, once config state is live and all feature-flag and
    /// property subscribers ran, dispatched off-lock on a pool thread. This is the coherence signal
    /// for co-subscribers that must re-read related config together (e.g. switch-user detection and
    /// the ignored-users allowlist). It does not fire when a fallback seed is applied, so a boot-time
    /// seed cannot be mistaken for a backend apply.
    /// </summary>
    public event Action BackendConfigApplied;

    /// <summary>
    /// The feature flags of the last backend config, or null when none was applied yet. Read
    /// under the config lock; intended for the initial backend apply-sync to close the window
    /// before BackendConfigApplied has subscribers.
    /// </summary>
    public IReadOnlySet<string> LastBackendFeatureFlags
    {
        get
        {
            lock (_configLock)
            {
                return _lastBackendFeatureFlags;
            }
        }
    }

    /// <summary>
    /// Instantiates an instance of the <see cref="GlobalConfigManager"/> class.
    /// </summary>
    public GlobalConfigManager(ConfigurationManager configurationManager, IGlobalConfigMachineSnapshotStore machineSnapshotStore = null)
    {
        // The snapshot store may be null; every use of it is null-conditional, so fallback seeding
        // and persisting are simply skipped.
        _configurationManager = configurationManager ?? throw new ArgumentNullException(nameof(configurationManager));
        _machineSnapshotStore = machineSnapshotStore;
        _featureFlagSubscribers = new ConcurrentDictionary<string, Action<bool>>();
        _propertySubscribers = new ConcurrentDictionary<string, Action<GlobalConfig, GlobalConfig>>();
        // Initialize with default global config to ensure thread safety
        _currentGlobalConfig = new GlobalConfig
        {
            KnowledgeBaseUrl = string.Empty,
            LiveChatUrl = string.Empty,
            HideLiveChatUrl = false,
            HideSupportPhones = false,
            HideKnowledgeBase = false,
            SupportPhones = null,
            TrueAlwaysOnConfirmationPresharedKey = string.Empty,
            VersionId = 1,
            PreLoginTunnelEnabled = false // Default policy key used for pre-login tunnel enablement
        };
    }

    /// <summary>
    /// Loads the GlobalConfig from the configuration manager (or a fallback when it holds nothing)
    /// and publishes it to subscribers. Also saves the uninstall keys to disk.
    /// </summary>
    /// <param name="sid">User SID or machine ID value </param>
    /// <returns>true: if a configuration was applied, false: loading failed</returns>
    public override bool LoadConfig(string sid)
    {
        // State is copied under the lock and acted on outside it, so republishing and saving the
        // keys do not hold the lock.
        bool liveApplied;
        GlobalConfig current;
        lock (_configLock)
        {
            liveApplied = _hasLivePolicy;
            current = _currentGlobalConfig;
        }

        if (liveApplied)
        {
            _logger.Info("LoadConfig: live policy in memory");
            // Live policy is already the effective state; it must not be replaced from disk,
            // since the disk value may be stale.
            if (current != null && !string.IsNullOrEmpty(sid))
            {
                // Republish the live policy and save its uninstall keys
                UpdateGlobalConfig(current, isLivePush: true);
                SaveUninstallKeyConfig(sid);
            }
            return true;
        }
        try
        {
            // Empty or null from the configuration manager means nothing was received yet and
            // leads to the fallback config.
            string disk = _configurationManager.GetConfiguration(ConfigManager.CMConfigurationSource.LastReceivedBackend);

            GlobalConfig loadedGlobalConfig;
            var fellBack = false;
            if (string.IsNullOrEmpty(disk))
            {
                loadedGlobalConfig = BuildFallbackGlobalConfig();
                fellBack = true;
            }
            else
            {
                _logger.Info("Loaded GlobalConfig from the configuration manager");
                // A deserialisation error is caught below and returns false, so the in-memory
                // config stays unchanged.
                loadedGlobalConfig = JsonConvert.DeserializeObject<GlobalConfig>(disk);
            }

            UpdateGlobalConfig(loadedGlobalConfig, isFallback: fellBack);
            // Uninstall keys are not written from a fallback config, since it carries no keys and
            // would overwrite stored ones with empty values.
            if (!fellBack)
            {
                SaveUninstallKeyConfig(sid);
            }
            return true;
        }
        catch (Exception e)
        {
            _logger.Error(e, "Failed to load GlobalConfig");
            return false;
        }
    }

    /// <summary>
    /// Builds the fallback GlobalConfig used when the configuration manager holds nothing yet. When a
    /// valid machine snapshot is available, it seeds the switch-user values from it. Every other policy
    /// keeps its default value until the GlobalConfig is delivered.
    /// </summary>
    private GlobalConfig BuildFallbackGlobalConfig()
    {
        // Only the switch-user value is seeded; every other property keeps the GlobalConfig type's
        // own defaults.
        var snapshot = _machineSnapshotStore?.LoadValid();
        if (snapshot == null)
        {
            _logger.Warn("GlobalConfig is empty in the configuration manager, using default configuration");
            return new GlobalConfig();
        }

        _logger.Info("GlobalConfig is empty in the configuration manager, seeding switch-user values from the machine " +
                     $"snapshot (policy: {snapshot.SwitchUserDetectionEnabled})");
        return new GlobalConfig
        {
            SwitchUserDetectionEnabled = snapshot.SwitchUserDetectionEnabled,
        };
    }

    /// <summary>
    /// Updates the global configuration and stores it in memory.
    /// </summary>
    public void OnGlobalConfigReceived(GlobalConfig globalConfig)
    {
        // the uninstall keys are saved later, once the machine ID is delivered and 'SaveUninstallKeyConfig' is called
        UpdateGlobalConfig(globalConfig, isLivePush: true);
    }

    /// <summary>
    /// Saves uninstall key configuration to a separate file accessible by C++ services.
    /// This method takes the current global config and extracts keys that are safe for long-term storage.
    /// </summary>
    public void SaveUninstallKeyConfig(string sid)
    {
        // A null or empty sid only logs a warning; nothing is written.
        if (string.IsNullOrEmpty(sid))
        {
            _logger.Warn("Unable to save UninstallKeyConfig to disk, SID value is missing.");
            return;
        }

        try
        {
            GlobalConfig globalConfig;
            lock (_configLock)
            {
                globalConfig = _currentGlobalConfig;
            }

            var uninstallKeyConfig = new UninstallKeyConfig
            {
                TrueAlwaysOnConfirmationPresharedKey = globalConfig?.TrueAlwaysOnConfirmationPresharedKey ?? string.Empty,
                BlockUninstallConfirmationPresharedKey = globalConfig?.BlockUninstallConfirmationPresharedKey ?? string.Empty
            };

            var uninstallKeyConfigEncrypted = new UninstallKeyConfigEncrypted(uninstallKeyConfig);

            var file = Path.Combine(_configDir, sid, UninstallKeyConfig.FileName);
            var keyFile = FileStorage<UninstallKeyConfig>.ForFile(file);
            keyFile.IsBackupEnabled = true;
            // The whole content is written encrypted; the file path depends on _configDir from the
            // base class and on the sid.
            keyFile.Save(uninstallKeyConfigEncrypted.EncryptedContent, true);
            _logger.Info($"UninstallKeyConfig saved to disk");
        }
        catch (Exception e)
        {
            _logger.Error(e, "Failed to save UninstallKeyConfig");
        }
    }

    /// <summary>
    /// Updates the current GlobalConfig and notifies subscribers of any property changes
    /// </summary>
    /// <param name="newGlobalConfig">The new GlobalConfig instance to use</param>
    private void UpdateGlobalConfig(GlobalConfig newGlobalConfig, bool isLivePush = false, bool isFallback = false)
    {
        // A null config is ignored, so the current config and all subscriber state stay as they
        // were.
        if (newGlobalConfig == null)
        {
            _logger.Warn("Attempted to update with null GlobalConfig");
            return;
        }

        GlobalConfig oldConfig;
        bool coherent;
        lock (_configLock)
        {
            if (!isLivePush && _hasLivePolicy)
            {
                _logger.Info("Live policy in memory; not replaced from disk or fallback");
                return;
            }
            oldConfig = _currentGlobalConfig;
            // A republish of the same object (live-policy re-register) keeps the coherent flag;
            // everything else is a backend apply unless it is a fallback seed.
            coherent = ReferenceEquals(newGlobalConfig, oldConfig) ? _hasBackendConfig : !isFallback;
            _currentGlobalConfig = newGlobalConfig;
            _isInitialized = true;
            _hasBackendConfig = coherent;
            if (coherent)
            {
                // Copied into a new set, so later changes to the config's own collection do not
                // alter the published value.
                _lastBackendFeatureFlags = new HashSet<string>(newGlobalConfig.FeatureFlags ?? Enumerable.Empty<string>());
            }
            if (isLivePush)
            {
                _hasLivePolicy = true;
            }
        }

        // subscribers run off-lock against the already-stored snapshot,
        // so a raise-on-subscribe never re-enters a held lock
        ProcessFeatureFlagChanges(oldConfig, newGlobalConfig);
        // Process subscription changes
        ProcessPropertySubscriptionChanges(oldConfig, newGlobalConfig);

        if (!isFallback)
        {
            // Persist on every real apply so the machine snapshot tracks live backend updates.
            // A fallback seed was itself sourced from the snapshot, so writing it back would
            // let a mis-parsed seed overwrite the last good machine state.
            _machineSnapshotStore?.Save(newGlobalConfig);
        }

        // the whole config state is live now; let co-subscribers re-read coherent values -
        // only once per coherent apply and only when someone listens
        var backendConfigApplied = BackendConfigApplied;
        // The delegate was captured into a local first, so a subscriber removed at the same moment
        // cannot cause a null call.
        if (coherent && backendConfigApplied != null)
        {
            InvokeBackendConfigSubscribers(backendConfigApplied);
        }
    }

    protected virtual void InvokeBackendConfigSubscribers(Action subscribers)
    {
        // Runs on a pool thread and catches exceptions, so a failing subscriber cannot break the
        // apply or reach the caller.
        Task.Run(() =>
                 {
                     try
                     {
                         subscribers();
                     }
                     catch (Exception e)
                     {
                         _logger.Error(e, "A backend config subscriber has thrown an exception");
                     }
                 });
    }

    /// <summary>
    /// Subscribes to changes in a feature flag and immediately forwards initial state
    /// </summary>
    /// <param name="featureFlag">The name of the feature flag to monitor</param>
    /// <param name="handler">The callback action to execute when the flag changes</param>
    /// <returns>The current state of the feature flag</returns>
    public bool SubscribeToFeatureFlag(string featureFlag, Action<bool> handler)
    {
        bool isEnabled;
        bool initialized;
        lock (_configLock)
        {
            // A repeat subscription with the same handler adds it again, so it will then be called
            // twice on each change.
            _featureFlagSubscribers.AddOrUpdate(featureFlag, handler, (_, existingHandler) => existingHandler += handler);

            // Read in the same lock as the registration, so a concurrent apply is either seen here
            // or delivered as a change, never lost.
            isEnabled = _currentGlobalConfig?.FeatureFlags?.Contains(featureFlag) ?? false;
            initialized = _isInitialized;
        }
        // Immediately invoke handler with current state - deferred until after the lock
        // so a synchronous subscriber never re-enters it
        if (initialized)
        {
            InvokeSingleFeatureFlagSubscriber(handler, isEnabled);
        }

        // Returns the current state even before initialisation, in which case it is false and the
        // handler is not called.
        return isEnabled;
    }

    /// <summary>
    /// Unsubscribes a handler from a feature flag
    /// </summary>
    /// <param name="featureFlag">The name of the feature flag to stop monitoring</param>
    /// <param name="handler">The callback action to remove</param>
    public void UnsubscribeToFeatureFlag(string featureFlag, Action<bool> handler)
    {
        if (_featureFlagSubscribers.ContainsKey(featureFlag))
        {
            // Removing the last handler leaves the key mapped to null;
            // InvokeAllFeatureFlagSubscribers checks for that.
            _featureFlagSubscribers[featureFlag] -= handler;
        }
    }

    private void InvokeAllFeatureFlagSubscribers(string featureFlag, bool newState)
    {
        if (_featureFlagSubscribers.TryGetValue(featureFlag, out var handler) && handler != null)
        {
            _logger.Info("Invoking subscribers for flag " + featureFlag);
            // Each handler is scheduled on its own, so one throwing handler does not stop the
            // others.
            foreach (var singleSubscriber in handler.GetInvocationList().Cast<Action<bool>>())
            {
                InvokeSingleFeatureFlagSubscriber(singleSubscriber, newState);
            }
        }
    }

    protected virtual void InvokeSingleFeatureFlagSubscriber(Action<bool> subscriber, bool newState)
    {
        Task.Run(() =>
                 {
                     try
                     {
                         subscriber(newState);
                     }
                     catch (Exception ex)
                     {
                         _logger.Error(ex, "A subscriber invocation has thrown an exception");
                     }
                 });
    }

    /// <summary>
    /// Detects changes in feature flags and notifies subscribers    
    /// </summary>
    private void ProcessFeatureFlagChanges(GlobalConfig oldConfig, GlobalConfig newConfig)
    {
        // A missing flag set counts as empty, so going from null to a set with a flag counts as
        // enabling that flag.
        var newFlags = newConfig.FeatureFlags ?? new HashSet<string>();
        var oldFlags = oldConfig?.FeatureFlags ?? new HashSet<string>();
        var allFlags = new HashSet<string>(newFlags);
        allFlags.UnionWith(oldFlags);

        foreach (var featureFlag in allFlags)
        {
            bool isEnabled = newFlags.Contains(featureFlag);
            bool wasEnabled = oldFlags.Contains(featureFlag);

            // Only flags whose state differs between the old and new config notify subscribers;
            // unchanged flags stay silent.
            if (wasEnabled != isEnabled)
            {
                _logger.Trace($"Feature flag {featureFlag} is now {(isEnabled ? "enabled" : "disabled")}");
                InvokeAllFeatureFlagSubscribers(featureFlag, isEnabled);
            }
        }
    }

    /// <summary>
    /// Subscribes to changes in a specific property of the GlobalConfig model and immediately forwards initial value
    /// </summary>
    /// <typeparam name="T">The type of the property value</typeparam>
    /// <param name="selector">Expression to select the property to monitor</param>
    /// <param name="onChanged">Action to execute when the property changes</param>
    public void SubscribeToProperty<T>(Expression<Func<GlobalConfig, T>> selector, Action<T> onChanged)
    {
        if (selector == null)
        {
            _logger.Warn("Selector selector expression cannot be null");
            throw new ArgumentNullException(nameof(selector));
        }

        if (onChanged == null)
        {
            _logger.Warn("Handler onChanged cannot be null");
            throw new ArgumentNullException(nameof(onChanged));
        }

        var propertyName = GetPropertyName(selector);
        var compiledSelector = selector.Compile();

        // Store a wrapper that captures the type T
        Action<GlobalConfig, GlobalConfig> wrapper = (oldConfig, newConfig) =>
                                                         {
                                                             try
                                                             {
                                                                 var oldValue = compiledSelector(oldConfig);
                                                                 var newValue = compiledSelector(newConfig);

                                                                 // Object.Equals is used, so reference types without
                                                                 // value equality notify on every new instance even
                                                                 // when the contents match.
                                                                 if (!Equals(oldValue, newValue))
                                                                 {
                                                                     _logger.Trace($"Property value changed from {oldValue} to {newValue}");
                                                                     InvokePropertySubscriber(onChanged, newValue);
                                                                 }
                                                                 else
                                                                     _logger.Trace($"Property value for {propertyName} did not change (remains {newValue})");
                                                             }
                                                             catch (Exception ex)
                                                             {
                                                                 _logger.Error(ex, "Error in property subscription notification");
                                                             }
                                                         };

        bool initialized;
        GlobalConfig current;
        lock (_configLock)
        {
            // Keyed by property name only, so selectors on the same property share one entry
            // whatever their type T.
            _propertySubscribers.AddOrUpdate(propertyName, wrapper,
                                             (_, existingHandler) => existingHandler += wrapper);
            _propertyWrappers.AddOrUpdate((propertyName, onChanged), wrapper,
                                          (_, existingWrappers) => existingWrappers + wrapper);
            initialized = _isInitialized;
            current = _currentGlobalConfig;
        }
        // Immediately invoke handler with current state - deferred until after the lock
        // so a synchronous subscriber never re-enters it
        if (initialized)
        {
            var currentValue = compiledSelector(current);
            InvokePropertySubscriber(onChanged, currentValue);
        }
    }

    /// <summary>
    /// Extracts the property name from an expression
    /// </summary>
    private static string GetPropertyName<T>(Expression<Func<GlobalConfig, T>> expression)
    {
        // Only a direct member access is accepted; a selector such as c => c.A.B yields the name
        // "B", which can collide with another property of that name.
        if (expression.Body is MemberExpression memberExpression)
        {
            return memberExpression.Member.Name;
        }

        throw new ArgumentException("Expression must be a property accessor", nameof(expression));
    }

    /// <summary>
    /// Unsubscribes from changes in a specific property
    /// </summary>
    /// <typeparam name="T">The type of the property value</typeparam>
    /// <param name="selector">Expression to select the property to monitor</param>
    /// <param name="onChanged">Handler to remove</param>
    public void UnsubscribeFromProperty<T>(Expression<Func<GlobalConfig, T>> selector, Action<T> onChanged)
    {
        if (selector == null || onChanged == null)
        {
            return;
        }

        var propertyName = GetPropertyName(selector);

        // Remove one subscription of this handler for this property
        lock (_configLock)
        {
            var key = (propertyName, (Delegate)onChanged);
            if (_propertyWrappers.TryGetValue(key, out var wrappers) && wrappers != null)
            {
                var last = (Action<GlobalConfig, GlobalConfig>)wrappers.GetInvocationList().Last();
                var remaining = wrappers - last;
                if (remaining == null)
                {
                    _propertyWrappers.TryRemove(key, out _);
                }
                else
                {
                    _propertyWrappers[key] = remaining;
                }
                if (_propertySubscribers.ContainsKey(propertyName))
                {
                    _propertySubscribers[propertyName] -= last;
                }
            }
        }
    }

    protected virtual void InvokePropertySubscriber<T>(Action<T> handler, T newValue)
    {
        Task.Run(() =>
                 {
                     try
                     {
                         handler(newValue);
                     }
                     catch (Exception ex)
                     {
                         _logger.Error(ex, "A property subscriber invocation has thrown an exception");
                     }
                 });
    }

    /// <summary>
    /// Processes changes for all property subscriptions
    /// </summary>
    private void ProcessPropertySubscriptionChanges(GlobalConfig oldConfig, GlobalConfig newConfig)
    {
        foreach (var subscription in _propertySubscribers)
        {
            try
            {
                var invocationList = subscription.Value?.GetInvocationList();
                if (invocationList == null)
                {
                    continue;
                }
                
                // This will call the wrapper which compares old and new values
                foreach (var singleSubscriber in invocationList)
                {
                    // Only wrappers of this type are called; anything else in the list is skipped.
                    if (singleSubscriber is Action<GlobalConfig, GlobalConfig> typedWrapper)
                    {
                        typedWrapper(oldConfig, newConfig);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error processing property subscription change");
            }
        }
    }
}
