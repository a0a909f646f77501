/*
 * Service-side contracts, with most methods returning Tasks so callers can await them. They cover
 * updates, login and idle time, service configuration, VPN host control and events, log
 * collection, monitoring, power notifications, public IP and statistics. Download progress for
 * updates comes back through IAgentUpdatesCallback rather than from the update methods themselves.
 */
using DorlaTor.Core.Health;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Model.Wifi;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Core.Settings;
using DorlaTor.Core.SupportTools;
using DorlaTor.Core.SwgAlwaysOn;
using DorlaTor.Core.TrustedNetworksDetector;

namespace DorlaTor.Core.Ipc.Service;

public interface IAgentUpdatesCallback
{
    /// <summary>
    /// Reports download progress as a short percentage value.
    /// </summary>
    void OnDowloadProgress(short downloadProgressPercentage);
}

public interface IAgentUpdatesSvc
{
    Task<bool> StartDownloadUpdateTask(bool silent);
    Task<bool> PerformAutoUpdateIfRequired();
    Task<bool> StartManualDowngrade();
    Task DeleteDownloadedInstaller();
    Task CancelDownloadUpdateTask();
    /// <summary>
    /// isManual defaults to false, so callers that omit it take the non-manual path.
    /// </summary>
    Task<bool> ExecuteUpdater(bool isManual = false);
    Task<int> GetFailedUpdatesCount();
    Task OnUpgradeCompleted(bool result);
}

public interface ILoginSvc
{
    Task<LoginCallResult> Login(LoginArgs args);
    Task<LoginCallResult> AutoLogin(AutoLoginArgs args);
    Task<LoginCallResult> LoginWithSSO(LoginArgs args);
    Task<LoginState> GetLoginStatus();
    Task Logout(LogoutNotification logoutNotification);
    Task<bool> IsSecurityCheckNotNeededForSpecificSignIn();
    /// <summary>
    /// Returns current idle time in client
    /// </summary>
    Task<TimeSpan> GetIdleTimeAsync();
    /// <summary>
    /// Updates current idle time in client
    /// </summary>
    Task UpdateIdleTimeAsync(TimeSpan idleTime);
}

public interface IServiceConfigSvc
{
    Task<bool> IsReachable();
    Task SetRuntimeSettings(ServiceRuntimeSettings runtimeSettings);
    Task<KillSwitchSettings> GetKillSwitchSettings();
    Task<LanBlockerSettings> GetLanBlockerSettings();
    Task SetKillSwitchSettings(KillSwitchSettings settings);
    Task SetLanBlockerSettings(LanBlockerSettings settings);
    Task SetSdpControllerAddress(string address);
    Task SetHostAddress(string address);
    Task<bool> IsDnsLeakFixEnabled();
    Task EnableDnsLeakFix(bool enabled);
    Task<bool> IsMtuDetectionEnabled();
    Task EnableMtuDetection(bool enabled);
    Task EnableAutorun(EnableAutorunArgs args);
    Task EnableAlwaysOn(bool newVal);
    Task EnableAutoWifiSecurity(bool newAutoWifiSecurityEnabled);
    Task<bool> IsAlwaysOnEnabled();
    Task<string[]> CopyServiceLogs(string destinationFolder);
    Task<string[]> CopyServiceDumpFiles(string destinationFolder);
    Task DumpRunningProcesses(string fileName);
    Task CollectPowerSettings(string tempFolder);
    Task CollectServicesAndDrivers(string tempFolder);
    /// <summary>
    /// IsExtensiveLogsCollectionEnabled is a method here but a property in ILogsCollectionSvc. C#
    /// forbids a method and a property with the same name in one class, so a class implementing
    /// both interfaces must implement at least one of them explicitly.
    /// </summary>
    Task<bool> IsExtensiveLogsCollectionEnabled();
    /// <summary>
    /// An event rather than a Task: subscribers receive the new bool setting when extensive log
    /// collection changes.
    /// </summary>
    event EventHandler<bool> OnExtensiveLogsCollectionChanged;
}

public interface IVpnHostSvc
{
    Task StartTunnel(StartTunnelArgs args);
    Task StopTunnel();

    /// <summary>
    /// Use in non-Desktop scenarious to make an asynchronoues service process exit
    /// </summary>
    Task Shutdown();

    Task SetLogSeverity(string severity);
}

public interface IVpnHostEventsHub
{
    /// <summary>
    /// This call is synchronous and returns void, unlike the awaited IVpnHostSvc calls, so the
    /// reporter gets no completion result.
    /// </summary>
    void ReportEvent(VpnHostStatusEvent statusEvent);
}

public interface ILogsCollectionSvc
{
    Task CollectLogs(CollectLogsArgs args);
    Task CancelLogsCollection();
    bool IsExtensiveLogsCollectionEnabled { get; set; }
}

public interface IServiceMonitorSvc
{
    Task RestartAgent();
    bool IsUiRunning();
}

public interface IPowerNotifications
{
    /// <summary>
    /// The caller passes in the event time; the display state arrives as a raw uint.
    /// </summary>
    Task NotifyModernStandByStarted(DateTime eventDate);
    Task NotifyDisplayStatusChange(uint newState);
}

public interface IPublicIpSvc
{
    Task<GeoIpResult> GetPublicIp();
    /// <summary>
    /// This is paired with GetPublicIp; because it is void and synchronous, it gives its caller no
    /// completion result.
    /// </summary>
    void CancelGetPublicIp();
}

public interface IStatisticsSvc
{
    Task<ConnectionDetails> GetConnectionDetails();
    /// <summary>
    /// LiveDataKinds selects which live measurements to fetch.
    /// </summary>
    Task<LiveMeasurementDto> GetLiveMeasurement(LiveDataKinds kinds);
}
