/*
 * Keeps a small machine-wide record of the switch-user detection policy, stamped with a tenant and
 * a format version, in storage that defaults to a file in the service app-data directory. Save
 * writes only when the tenant is known and the value or tenant differs from what this instance
 * last wrote, and it caches the written record in memory. LoadValid returns the stored record only
 * if it reads without error, has the current format version and carries a tenant. That tenant must
 * also match the expected one when the expected tenant is known, and otherwise LoadValid returns
 * null. Failures in storage or in the tenant provider are logged and swallowed, never thrown to
 * callers.
 */
using System;
using NLog;
using DorlaTor.Core.Storage;

namespace DorlaTor.Core.SwgAlwaysOn;

/// <summary>
/// A machine-wide snapshot holding the last known switch-user policy values,
/// stamped with the tenant they belong to.
/// </summary>
[System.Reflection.Obfuscation(Exclude = true)]
public class GlobalConfigMachineSnapshot
{
    [Newtonsoft.Json.JsonProperty("format_version")]
    public int FormatVersion { get; set; }

    [Newtonsoft.Json.JsonProperty("tenant_id")]
    public string TenantId { get; set; }

    [Newtonsoft.Json.JsonProperty("switch_user_detection_enabled",
        NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public bool? SwitchUserDetectionEnabled { get; set; }
}

/// <summary>
/// Machine-scoped storage of the last known GlobalConfig switch-user values. It serves as the
/// fallback when the config manager holds nothing yet.
/// </summary>
public class GlobalConfigMachineSnapshotStore : IGlobalConfigMachineSnapshotStore
{
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// LoadValid rejects a record with any other version, including 0 when the field is missing
    /// from the JSON.
    /// </summary>
    private const int
        CURRENT_FORMAT_VERSION = 1;

    /// <summary>
    /// Serializes the compare-then-write in Save so two concurrent calls cannot both write or race
    /// on _lastSaved, while LoadValid reads without it.
    /// </summary>
    private readonly object _ioLock = new();

    private readonly Func<string> _expectedTenantIdProvider;
    private readonly IStorage<GlobalConfigMachineSnapshot> _storage;

    /// <summary>
    /// This is set only after a successful write, so a failed save is retried on the next call with
    /// the same values.
    /// </summary>
    private GlobalConfigMachineSnapshot _lastSaved;

    public GlobalConfigMachineSnapshotStore(
        Func<string> expectedTenantIdProvider,
        IStorage<GlobalConfigMachineSnapshot> storage = null)
    {
        _expectedTenantIdProvider = expectedTenantIdProvider ?? throw new ArgumentNullException(nameof(expectedTenantIdProvider));
        _storage = storage ?? FileStorage<GlobalConfigMachineSnapshot>.ForDirectory(DorlaTorProcess.GetSvcAppDataDirectory());
    }

    public GlobalConfigMachineSnapshot LoadValid()
    {
        GlobalConfigMachineSnapshot snapshot;
        try
        {
            snapshot = _storage.Load();
        }
        catch (Exception e)
        {
            _logger.Warn(e, "Machine snapshot of GlobalConfig is unreadable, ignoring it");
            return null;
        }

        if (snapshot == null || snapshot.FormatVersion != CURRENT_FORMAT_VERSION)
        {
            _logger.Trace($"No usable machine snapshot of GlobalConfig (format version: {snapshot?.FormatVersion})");
            return null;
        }

        if (string.IsNullOrEmpty(snapshot.TenantId))
        {
            _logger.Warn("Machine snapshot of GlobalConfig has no tenant stamp, ignoring it");
            return null;
        }

        var expectedTenantId = GetExpectedTenantIdSafe();
        // An unknown expected tenant (null, empty, or a provider failure) accepts any stamped
        // snapshot. The comparison ignores case, so "ABC" matches "abc".
        if (!string.IsNullOrEmpty(expectedTenantId) && !string.Equals(snapshot.TenantId, expectedTenantId, StringComparison.OrdinalIgnoreCase))
        {
            _logger.Warn("Machine snapshot of GlobalConfig belongs to another tenant, ignoring it");
            return null;
        }

        return snapshot;
    }

    public void Save(GlobalConfig globalConfig)
    {
        if (globalConfig == null)
        {
            return;
        }

        var tenantId = GetExpectedTenantIdSafe();
        if (string.IsNullOrEmpty(tenantId))
        {
            _logger.Trace("Tenant is not known yet, skipping machine snapshot of GlobalConfig");
            return;
        }

        var switchUserDetectionEnabled = globalConfig.SwitchUserDetectionEnabled;

        lock (_ioLock)
        {
            // The save is skipped when nothing changed. For example, a last save of ("t1", true)
            // matches a new ("T1", true), but ("t1", null) against ("t1", false) does not, because
            // nullable equality treats null as distinct from false.
            if (_lastSaved != null
                && _lastSaved.SwitchUserDetectionEnabled == switchUserDetectionEnabled
                && string.Equals(_lastSaved.TenantId, tenantId, StringComparison.OrdinalIgnoreCase))
            {
                _logger.Trace("Machine snapshot of GlobalConfig is up to date, skipping save");
                return;
            }

            var snapshot = new GlobalConfigMachineSnapshot
            {
                FormatVersion = CURRENT_FORMAT_VERSION,
                TenantId = tenantId,
                SwitchUserDetectionEnabled = switchUserDetectionEnabled
            };

            try
            {
                _storage.Save(snapshot);
                _lastSaved = snapshot;
                _logger.Info($"Machine snapshot of GlobalConfig persisted (policy: {switchUserDetectionEnabled})");
            }
            catch (Exception e)
            {
                _logger.Warn(e, "Failed to persist machine snapshot of GlobalConfig");
            }
        }
    }

    /// <summary>
    /// Turns a throwing tenant provider into null, which makes Save skip the write and makes
    /// LoadValid skip the tenant check.
    /// </summary>
    private string GetExpectedTenantIdSafe()
    {
        try
        {
            return _expectedTenantIdProvider();
        }
        catch (Exception e)
        {
            _logger.Warn(e, "Failed to resolve the expected tenant for the GlobalConfig machine snapshot");
            return null;
        }
    }
}
