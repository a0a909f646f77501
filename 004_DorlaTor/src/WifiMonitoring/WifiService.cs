/*
 * A single-instance service watches the Wi-Fi connection status and, when the feature is enabled,
 * launches the client executable in the current user session if the connected access point looks
 * insecure. The constructor reads the enabled flag from settings, caches the initial status and
 * subscribes to status changes. Each real status change updates the cached status and, if the
 * feature is enabled, queues SecureCurrentConnectionAsync on the thread pool. That check holds a
 * lock on the Wifi object, so overlapping checks run one after another. The remaining methods read
 * or write the notification flag, the trusted-SSID switch and the trusted SSID list in the shared
 * settings.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Newtonsoft.Json;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Service;
using SimpleWifi;
using SimpleWifi.Win32.Interop;

namespace WifiMonitoring
{
    /// <summary>
    /// A single instance serves all calls, so _isEnabled and _connectionStatus are shared between
    /// service callers and the status callback.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class WifiService : IWifiSvc
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Holds the last status seen. It filters out repeated events and gates the access point
        /// scan.
        /// </summary>
        private WifiStatus _connectionStatus;
        private readonly Wifi _wifi;

        private bool _isEnabled;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public WifiService()
        {
            _wifi = new Wifi();
            _isEnabled = ServiceSettings.Instance.AutoWifiSecEnabled;
            _connectionStatus = _wifi.ConnectionStatus;
            _wifi.ConnectionStatusChanged += ReconnectToVPN;
            // One check runs at startup when the feature is enabled; the enabled flag is also
            // tested on later status changes.
            if (_isEnabled)
            {
                StartWifiCheck();
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void ReconnectToVPN(object sender, WifiStatusEventArgs args)
        {
            // Repeated events with an unchanged status are dropped. The new status is recorded
            // even while the feature is disabled.
            if (args.NewStatus == _connectionStatus)
            {
                return;
            }
            Logger.Trace("Current WiFi connection satus: {0}, new status: {1}", _connectionStatus, args.NewStatus);
            _connectionStatus = args.NewStatus;
            if (!_isEnabled)
            {
                return;
            }
            StartWifiCheck();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public Task StartWifiCheck() 
        {
            // The check runs on the thread pool. Because SecureCurrentConnectionAsync catches
            // every Exception, the returned task does not fault from them.
            return Task.Factory
              .StartNew(SecureCurrentConnectionAsync, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void SecureCurrentConnectionAsync()
        {
            try
            {
                lock (_wifi)
                {
                    // Only the Connected status leads to a scan, so a disconnect event yields a
                    // check that returns immediately.
                    if (_connectionStatus != WifiStatus.Connected)
                    {
                        return;
                    }
                    var accessPoints = _wifi.GetAccessPoints();
                    Logger.Trace(() => "Found access points: " + JsonConvert.SerializeObject(accessPoints.Select(ap => new
                    {
                        ap.Name,
                        ap.IsConnected,
                        ap.IsSecure,
                        ap.HasProfile,
                    })));
                    // Picks the first access point that is both connected and judged insecure by
                    // IsInsecure.
                    var currentAccessPoint = accessPoints.FirstOrDefault(ap => IsInsecure(ap));
                    // This is the fallback for when no insecure match exists, no access point
                    // reports itself connected, and yet the live status is Connected. For example,
                    // an empty access point list while connected still triggers a launch.
                    var couldNotDetectConnectedAccessPoint = currentAccessPoint == null &&
                                                             !accessPoints.Any(ap => ap.IsConnected) &&
                                                             _wifi.ConnectionStatus == WifiStatus.Connected;
                    if (couldNotDetectConnectedAccessPoint)
                    {
                        Logger.Warn("Failed to detect connected access point, going to assume it is insecure.");
                    }
                    else if (currentAccessPoint != null)
                    {
                        Logger.Info("Insecure Wifi connection detected: " + currentAccessPoint.Name);
                    }
                    // The client executable is started with "-startReason:wifiConnected", using
                    // the service's base directory as the working directory.
                    if (currentAccessPoint != null || couldNotDetectConnectedAccessPoint)
                    {
                        ProcessExtensions.StartProcessAsCurrentUser(
                            AppPaths.GetClientExecutablePath(), "-startReason:wifiConnected",
                            AppDomain.CurrentDomain.BaseDirectory, true);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool IsInsecure(AccessPoint ap)
        {
            // Trusted names match only while the trusted switch is on, and the comparison ignores
            // case, so "HomeNet" matches "homenet".
            var trusted = ServiceSettings.Instance.TrustedSsidsEnabled &&
                          ServiceSettings.Instance.TrustedSsids.Contains(ap.Name, StringComparer.OrdinalIgnoreCase);
            // A trusted or unconnected access point is never insecure. Otherwise it counts as
            // insecure if it is not secure, if the machine-level environment variable equals
            // "true" in any case, or if its default authentication is open or shared key.
            return ap.IsConnected &&
                   !trusted && (!ap.IsSecure ||
                                "true".Equals(Environment.GetEnvironmentVariable("lorrevex_force_insecure_wifi", EnvironmentVariableTarget.Machine),
                                    StringComparison.OrdinalIgnoreCase) ||
                                ap.Network.dot11DefaultAuthAlgorithm == Dot11AuthAlgorithm.IEEE80211_Open ||
                                ap.Network.dot11DefaultAuthAlgorithm == Dot11AuthAlgorithm.IEEE80211_SharedKey);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool CheckWifiNotificationsEnabled()
        {
            return _isEnabled;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool CheckTrustedSsidsEnabled()
        {
            // This reads the settings directly, unlike CheckWifiNotificationsEnabled, which
            // returns the cached field.
            return ServiceSettings.Instance.TrustedSsidsEnabled;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void EnableWifiNotifications(bool enabled)
        {
            // The cached flag and the persisted setting are both updated, but no check starts
            // here; the next status change starts one.
            _isEnabled = enabled;
            ServiceSettings.Instance.AutoWifiSecEnabled = enabled;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void EnableTrustedSsids(bool enabled)
        {
            ServiceSettings.Instance.TrustedSsidsEnabled = enabled;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void SetTrustedSsids(string[] ssids)
        {
            ServiceSettings.Instance.TrustedSsids = ssids;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public string[] GetTrustedSsids()
        {
            return ServiceSettings.Instance.TrustedSsids;
        }
    }
}
