using ConfigManagerApi;
using ConfigManagerApi.Constants;

using NLog;

using DorlaTor.Core.EventReporter;
using System.ComponentModel;
using System.Reflection;
using ConfigManagerApi.Identity;
using ConfigManagerApi.Internal;
using ConfigManagerApi.KeyValue;
using Newtonsoft.Json;
using DorlaTor.Core.Misc;

namespace DorlaTor.Core.Configuration;

/// <summary>
/// Configuration manager class for handling configurations.
/// </summary>
public class ConfigurationManager : IDisposable
{
    private const string LOG_PREFIX = "[Configuration-Manager]";

    /// <summary>
    /// These names are the event identifiers sent to the reporter for each fallback incident kind;
    /// changing one changes what is reported.
    /// </summary>
    private const string GLOBAL_CONFIG_FALLBACK_SDPV1 = "global_config_fallback_sdpv1";
    private const string SWG_CONFIG_FALLBACK_SDPV1 = "swg_config_fallback_sdpv1";
    private const string USER_PROFILE_FALLBACK_SDPV1 = "user_profile_fallback_sdpv1";
    private const string DPC_POLICY_FALLBACK_SDPV1 = "dpc_policy_fallback_sdpv1";

    private static readonly Logger _serviceLogger = LogManager.GetCurrentClassLogger();

    private readonly IEventReporter _yarkonReporter;

    private readonly IConfigManagerAPI _configManagerAPI;

    public virtual IIdentityManager Identity => _configManagerAPI.identity;

    public virtual IKeyValueManager KeyValueStorage => _configManagerAPI.keyValueStorage;

    public ConfigurationManager(IConfigManagerAPI configManagerAPI, IEventReporter yarkonReporter)
    {
        // Both dependencies are checked up front so later calls never need null checks.
        if (configManagerAPI == null)
        {
            _serviceLogger.Error($"{LOG_PREFIX} configManagerAPI is null");
            throw new ArgumentNullException(nameof(configManagerAPI));
        }
        if (yarkonReporter == null)
        {
            _serviceLogger.Error($"{LOG_PREFIX} yarkonReporter is null");
            throw new ArgumentNullException(nameof(yarkonReporter));
        }
        _configManagerAPI = configManagerAPI;
        _yarkonReporter = yarkonReporter;
    }

    /// <summary>
    /// Disposes all resources used by <see cref="ConfigurationManager"/>.
    /// </summary>
    public virtual void Dispose()
    {
        try
        {
            _serviceLogger.Info($"{LOG_PREFIX} Disposing ....");
            // Uninitialize already swallows its own failures; this catch also covers a logger
            // failure so Dispose never throws.
            Uninitialize();
        }
        catch (Exception ex)
        {
            _serviceLogger.Warn(ex, $"{LOG_PREFIX} Dispose failed with exception, {ex.Message}");
        }
        // Suppressing finalization is harmless here as no finalizer is declared.
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Loads the CM config.
    /// </summary>
    public virtual bool Load()
    {
        try
        {
            _serviceLogger.Info($"{LOG_PREFIX} Loading");
            // A false return means the library failed and logged the reason itself; no exception
            // leaves this method.
            if (!_configManagerAPI.load())
            {
                _serviceLogger.Error($"{LOG_PREFIX} Load failed, check the logs of the config manager itself");
                return false;
            }
            _serviceLogger.Info($"{LOG_PREFIX} Load successful");
            return true;
        }
        catch (Exception ex)
        {
            _serviceLogger.Error(ex, $"{LOG_PREFIX} Load failed with exception: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Initializes the config manager with system generated identifier and russian doll own identifier.
    /// If DeviceId or Sid is changed, call <see cref="Refresh(string, string)"/> after that, to refresh all identities.
    /// </summary>
    /// <param name="deviceId">System specific identifier of the device.</param>
    /// <param name="sid">Our system identifier for the device.</param>
    public virtual void Initialize(string deviceId, string sid)
    {
        try
        {
            // The config directory is created or reused before every initialize, so the library
            // always gets an existing path when creation succeeds.
            string workingDirectory = ConfigurationManagerFactory.CreateConfigDirIfNotExists(DorlaTorProcess.GetSvcAppDataDirectory());
            _serviceLogger.Info($"{LOG_PREFIX} Initializing - DeviceId: {deviceId}, SID: {sid}, WorkingDir: {workingDirectory}");
            // Failure is only logged; callers get no signal that initialization failed.
            if (!_configManagerAPI.initialize(deviceId, sid, workingDirectory))
            {
                _serviceLogger.Error($"{LOG_PREFIX} Initialization failed, check the logs of the config manager itself");
                return;
            }
            _serviceLogger.Info($"{LOG_PREFIX} Initialization successful");
        }
        catch (Exception ex)
        {
            _serviceLogger.Error(ex, $"{LOG_PREFIX} Initialize failed with exception: {ex.Message}");
        }
    }

    /// <summary>
    /// Uninitializes the config manager, cleans up internal resources including memory and file handles.
    /// </summary>
    public virtual void Uninitialize()
    {
        try
        {
            _serviceLogger.Info($"{LOG_PREFIX} Uninitializing");
            if (!_configManagerAPI.unInitialize())
            {
                _serviceLogger.Error($"{LOG_PREFIX} Uninitialization failed, check the logs of the config manager itself");
                return;
            }
            _serviceLogger.Info($"{LOG_PREFIX} Uninitialization successful");
        }
        catch (Exception ex)
        {
            _serviceLogger.Warn(ex, $"{LOG_PREFIX} Uninitialize failed with exception: {ex.Message}");
        }
    }

    /// <summary>
    /// Subscribes to configuration changes.
    /// </summary>
    /// <param name="source">Configuration source to which to subscribe to.</param>
    /// <param name="subscriptionType">Subscription type for the subscription.</param>
    /// <param name="callback">Callback to be called when the configuration is changed. On config changes the source and subscription type is passed back along with
    /// eventual configuration data based on the subscription type.</param>
    public virtual ulong Subscribe(CMConfigurationSource source, CMSubscriptionType subscriptionType, Action<CMConfigurationSource, CMSubscriptionType> callback)
    {
        try
        {
            _serviceLogger.Info($"{LOG_PREFIX} Subscribing - Source: {source}, Type: {subscriptionType}");
            ulong subscriptionId = _configManagerAPI.subscribe(source, subscriptionType, callback);
            // Zero is treated as the failure value, so zero is never handed out as a real
            // subscription id.
            if (subscriptionId == 0)
            {
                _serviceLogger.Error($"{LOG_PREFIX} Subscribe failed, check the logs of the config manager itself");
                return 0;
            }
            _serviceLogger.Info($"{LOG_PREFIX} Subscribe successful - SubscriptionId: {subscriptionId}");
            return subscriptionId;
        }
        catch (Exception ex)
        {
            _serviceLogger.Error(ex, $"{LOG_PREFIX} Subscribe failed with exception: {ex.Message}");
            // Exceptions map to the same zero value as a reported failure.
            return 0;
        }
    }

    /// <summary>
    /// Unsubscribes from configuration updates for the specified subscription ID.
    /// </summary>
    public virtual bool Unsubscribe(ulong subscriptionId)
    {
        try
        {
            _serviceLogger.Info($"{LOG_PREFIX} Unsubscribing - SubscriptionId: {subscriptionId}");
            if (!_configManagerAPI.unsubscribe(subscriptionId))
            {
                _serviceLogger.Error($"{LOG_PREFIX} Unsubscribe failed, check the logs of the config manager itself");
                return false;
            }
            _serviceLogger.Info($"{LOG_PREFIX} Unsubscribe successful");
            return true;
        }
        catch (Exception ex)
        {
            _serviceLogger.Error(ex, $"{LOG_PREFIX} Unsubscribe failed with exception: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Performs a config manager refreshment. This may include new requests from BE etc. It depends for which source(s) this is called. It is safe to run it multiple times.
    /// </summary>
    /// <param name="deviceId">System specific identifier of the device.</param>
    /// <param name="sid">Our system identifier for the device.</param>
    public virtual bool Refresh(string deviceId, string sid)
    {
        try
        {
            // Uses the same working directory as Initialize, so both calls point the library at
            // the same store.
            string workingDirectory = ConfigurationManagerFactory.CreateConfigDirIfNotExists(DorlaTorProcess.GetSvcAppDataDirectory());
            _serviceLogger.Info($"{LOG_PREFIX} Refreshing - DeviceId: {deviceId}, SID: {sid}, WorkingDir: {workingDirectory}");
            if (!_configManagerAPI.refresh(deviceId, sid, workingDirectory))
            {
                _serviceLogger.Error($"{LOG_PREFIX} Refresh failed, check the logs of the config manager itself");
                return false;
            }
            _serviceLogger.Info($"{LOG_PREFIX} Refresh successful");
            return true;
        }
        catch (Exception ex)
        {
            _serviceLogger.Error(ex, $"{LOG_PREFIX} Refresh failed with exception: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Updates the configuration for the specified source.
    /// </summary>
    /// <param name="source">Configuration source.</param>
    /// <param name="configData">JSON serialized configuration data.</param>
    public virtual void UpdateConfiguration(CMConfigurationSource source, string configData)
    {
        try
        {
            _serviceLogger.Info($"{LOG_PREFIX} Updating configuration - Source: {source}");
            if (!_configManagerAPI.updateConfiguration(source, configData))
            {
                _serviceLogger.Error($"{LOG_PREFIX} Update configuration failed, check the logs of the config manager itself");
                return;
            }
            _serviceLogger.Info($"{LOG_PREFIX} Update configuration successful");
        }
        catch (Exception ex)
        {
            _serviceLogger.Error(ex, $"{LOG_PREFIX} UpdateConfiguration failed with exception: {ex.Message}");
        }
    }

    /// <summary>
    /// Tries to update the configuration for the specified source.
    /// </summary>
    /// <param name="source">Configuration source.</param>
    /// <param name="configData">JSON serialized configuration data.</param>
    /// <returns>True when success, false otherwise.</returns>
    public virtual bool TryUpdateConfiguration(CMConfigurationSource source, string configData)
    {
        try
        {
            // Unlike UpdateConfiguration, this logs nothing on a plain false result and lets the
            // caller decide.
            return _configManagerAPI.updateConfiguration(source, configData);
        }
        catch (Exception ex)
        {
            _serviceLogger.Error(ex, $"{LOG_PREFIX} TryUpdateConfiguration failed with exception: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Retrieves all configurations from all available sources.
    /// </summary>
    /// <returns>Dictionary with source as key and configuration data as value.</returns>
    public virtual Dictionary<CMConfigurationSource, string> GetAllConfigurations()
    {
        Dictionary<CMConfigurationSource, string> allConfigs = [];

        // Every enum value is queried, including any sentinel values the enum holds; empty or
        // failing sources are left out rather than stored as empty.
        foreach (CMConfigurationSource source in Enum.GetValues<CMConfigurationSource>())
        {
            try
            {
                string configData = GetConfiguration(source);
                if (!string.IsNullOrEmpty(configData))
                {
                    // Only non-empty data is kept, so a missing key means no configuration was
                    // available.
                    allConfigs[source] = configData;
                    _serviceLogger.Info($"{LOG_PREFIX} Retrieved configuration for source: {source}");
                }
                else
                {
                    _serviceLogger.Warn($"{LOG_PREFIX} No configuration data for source: {source}");
                }
            }
            catch (Exception ex)
            {
                _serviceLogger.Warn(ex, $"{LOG_PREFIX} Failed to get configuration for source: {source}, exception: {ex.Message}");
            }
        }

        _serviceLogger.Info($"{LOG_PREFIX} Retrieved {allConfigs.Count} configurations");
        return allConfigs;
    }

    /// <summary>
    /// Updates all configurations with provided data.
    /// </summary>
    /// <param name="configs">Dictionary with source as key and configuration data as value.</param>
    public virtual void UpdateAllConfigurations(Dictionary<CMConfigurationSource, string> configs)
    {
        // A null or empty map is a no-op, not an error.
        if (configs == null || configs.Count == 0)
        {
            _serviceLogger.Warn($"{LOG_PREFIX} No configurations to update");
            return;
        }

        foreach (KeyValuePair<CMConfigurationSource, string> config in configs)
        {
            try
            {
                // Empty values are skipped so an absent source never overwrites stored data with
                // an empty string.
                if (string.IsNullOrEmpty(config.Value))
                {
                    _serviceLogger.Warn($"{LOG_PREFIX} Skipping update for source: {config.Key}, configuration data is null or empty");
                    continue;
                }
                UpdateConfiguration(config.Key, config.Value);
            }
            catch (Exception ex)
            {
                _serviceLogger.Warn(ex, $"{LOG_PREFIX} Failed to update configuration for source: {config.Key}, exception: {ex.Message}");
            }
        }

        _serviceLogger.Info($"{LOG_PREFIX} UpdateAllConfigurations completed");
    }

    /// <summary>
    /// Stores a message under <paramref name="concreteSource"/> and then returns the configuration
    /// served by the effective source. Returns <paramref name="messageValue"/> unchanged when the
    /// effective source is empty or cannot be deserialized.
    /// </summary>
    /// <typeparam name="T">DTO type stored and returned.</typeparam>
    /// <param name="messageValue">DTO received from the message.</param>
    /// <param name="concreteSource">Source the message is stored under.</param>
    /// <param name="effectiveSource">Source the CM serves after the store.</param>
    /// <returns>DTO served by the effective source, or <paramref name="messageValue"/> as a fallback.</returns>
    public virtual T StoreAndResolveConfiguration<T>(T messageValue, CMConfigurationSource concreteSource, CMConfigurationSource effectiveSource) where T : class
    {
        try
        {
            // A null message skips the store but still reads the effective source, so the stored
            // value can come back even without a new message.
            if (messageValue != null)
            {
                UpdateConfiguration(concreteSource, JsonConvert.SerializeObject(messageValue));
            }

            // The effective source may differ from the one just written, for example when it
            // merges or prefers another source.
            string effectiveConfig = GetConfiguration(effectiveSource);
            return string.IsNullOrEmpty(effectiveConfig)
                ? messageValue
                : JsonHelper.DeserializeAndVerify<T>(effectiveConfig);
        }
        catch (Exception ex)
        {
            // Only the exception type is logged, so configuration content does not reach the log.
            _serviceLogger.Error($"{LOG_PREFIX} StoreAndResolveConfiguration failed - Source: {effectiveSource}, " +
                                $"Exception: {ex.GetType().Name}");
            return messageValue;
        }
    }

    /// <summary>
    /// Gets the configuration. The config manager will get what's necessary for the given source internally. For example, the config manager will ensure the device has a valid context in the BE when auth tokens are missing and call the necessary methods there or will simply get cached information that is reliefed on from a previous refreshment.
    /// </summary>
    /// <param name="source">Configuration source.</param>
    public virtual string GetConfiguration(CMConfigurationSource source)
    {
        try
        {
            _serviceLogger.Info($"{LOG_PREFIX} Getting configuration - Source: {source}");
            // An empty result is returned as is; callers treat null or empty as no configuration.
            var config = _configManagerAPI.getConfiguration(source);

            if (string.IsNullOrEmpty(config))
            {
                _serviceLogger.Warn($"{LOG_PREFIX} Get configuration returned empty result - Source: {source}");
            }
            else
            {
                _serviceLogger.Info($"{LOG_PREFIX} Get configuration successeded - Source: {source}");
            }

            return config;
        }
        catch (Exception ex)
        {
            _serviceLogger.Warn(ex, $"{LOG_PREFIX} GetConfiguration failed");
            // Exceptions become an empty string, matching the no-data case for callers.
            return string.Empty;
        }
    }

    /// <summary>
    /// Called from the library's event callback wired up in the factory; any other event kind is
    /// only logged.
    /// </summary>
    internal void OnEventCallback(CMEvent cmEvent, string eventData)
    {
        _serviceLogger.Info($"{LOG_PREFIX} Event received - Name: {cmEvent}, Data: {eventData}");
        if (cmEvent == CMEvent.CM_Event_Incident)
        {
            _serviceLogger.Info($"{LOG_PREFIX} Incident event received");
            CMIncident? incident = null;
            try
            {
                // Parsing may throw on bad event data, handled by the catch below.
                incident = new CMIncidentEvent(eventData).Incident;
                switch (incident)
                {
                    case CMIncident.CM_Incident_GlobalConfigFallback:
                        // incident is not null inside this case, so Value is safe to read.
                        ReportFallbackIncident(incident.Value, GLOBAL_CONFIG_FALLBACK_SDPV1);
                        break;
                    case CMIncident.CM_Incident_UserProfileFallback:
                        ReportFallbackIncident(incident.Value, USER_PROFILE_FALLBACK_SDPV1);
                        break;
                    case CMIncident.CM_Incident_SwgConfigFallback:
                        ReportFallbackIncident(incident.Value, SWG_CONFIG_FALLBACK_SDPV1);
                        break;
                    case CMIncident.CM_Incident_DpcPolicyFallback:
                        ReportFallbackIncident(incident.Value, DPC_POLICY_FALLBACK_SDPV1);
                        break;
                    // Invalid means the event data could not be parsed into a known incident.
                    case CMIncident.CM_Incident_Invalid:
                        _serviceLogger.Warn($"{LOG_PREFIX} Invalid incident event received, unable to parse incident from event data");
                        break;
                    default:
                        _serviceLogger.Info($"{LOG_PREFIX} Unmanaged incident: {incident}");
                        break;
                }
            }
            catch (Exception ex)
            {
                _serviceLogger.Error(ex, $"Failed to parse incident event: {ex.Message}");
            }
        }
        else
        {
            _serviceLogger.Warn($"{LOG_PREFIX} Unknown event received: {cmEvent}");
        }
    }

    private void ReportFallbackIncident(CMIncident incident, string fallbackEventName)
    {
        _serviceLogger.Warn($"{LOG_PREFIX} Fallback incident received: {incident}");
        // Uses the enum member's Description attribute as the report text, falling back to the
        // member name when there is none.
        string incidentMessage = incident.GetType().GetField(incident.ToString())?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? incident.ToString();
        _yarkonReporter.ReportEvent(
            ReportingEvent.BuildHMErrorMessage(
                fallbackEventName,
                incidentMessage
            ));
    }
}
