/*
 * Pushes user settings to the background service over named-pipe WCF channels and mirrors some of
 * them into ServiceSettings.Instance. Most setters first read the service's current value and
 * write only when the requested value differs; crash reporting is always written. Several calls
 * pass Wcf.InvokeWcfThenClose a channel opened just for that call. The wifiSvc field instead keeps
 * one channel for the writer's lifetime.
 */
#region

using System;
using System.ServiceModel;
using System.Threading;
using NLog;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Service;
using Wcf = DorlaTor.Core.InterProcCommunication.Wcf;

#endregion

namespace DorlaTor
{
    public class ServiceSettingsWriter
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Created once with the writer and reused; only SetAutoWifiSecurity calls it.
        /// </summary>
        private readonly IWifiSvc wifiSvc =
            Wcf.CreateNamedPipesChannel<IWifiSvc>();

        public bool CanWrite
        {
            get
            {
                // Each read opens a new channel, so every check is a round trip to the service.
                return Wcf.InvokeWcfThenClose<IServiceConfigSvc, bool>(
                    Wcf.CreateNamedPipesChannel<IServiceConfigSvc>(),
                    k => k.IsReachable()
                );
            }
        }

        /// <summary>
        /// Returns the resulting state: the requested value on success, or the value read first
        /// when nothing needed changing or when any step of the switch threw. Example: the service
        /// reports false, the caller asks for true, and EnableWifiNotifications throws, so the
        /// method returns false.
        /// </summary>
        public bool SetAutoWifiSecurity(bool enabled)
        {
            //AutoWifiSec
            bool state = Wcf.InvokeWcfThenClose<IWifiSvc, bool>(
                Wcf.CreateNamedPipesChannel<IWifiSvc>(),
                s => s.CheckWifiNotificationsEnabled()
            );
            if (state != enabled)
            {
                try
                {
                    this.wifiSvc.EnableWifiNotifications(enabled);

                    WifiListener wifiListener = WifiListener.Instance;

                    if (enabled)
                    {
                        wifiListener.StartListeningToWifiEvents();

                        // The current connection is checked on the thread pool, so enabling does
                        // not wait for it; failures there are logged, not thrown.
                        ThreadPool.QueueUserWorkItem(st =>
                        {
                            try
                            {
                                wifiListener.CheckCurrentConnection();
                            }
                            catch (Exception ex)
                            {
                                Logger.Error(ex,
                                    "Failed to check current connection security while enabling AutoWifiSecurity");
                            }
                        });
                    }
                    else
                    {
                        wifiListener.StopListeningToWifiEvents();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Unexpected error while trying to change AutoWifiSec state.");

                    //return our last known value
                    return state;
                }

                return enabled;
            }

            return state;
        }

        public void SetKillSwitchSettings(bool enableKillSwitch, bool? allowLocalPrinterConnections = null)
        {
            var ksSettings = Wcf.InvokeWcfThenClose<IServiceConfigSvc, KillSwitchSettings>(
                svc => svc.GetKillSwitchSettings()
            );

            // If the service returns no settings, nothing is changed or written.
            if (ksSettings != null)
            {
                bool modified = false;
                // Null flags count as false, so a stored null with enableKillSwitch false is left
                // null and causes no write.
                if (enableKillSwitch != ksSettings.IsKillSwitchEnabled.GetValueOrDefault())
                {
                    ksSettings.IsKillSwitchEnabled = enableKillSwitch;
                    modified = true;
                }

                // A null argument leaves the printer setting as the service has it.
                if (allowLocalPrinterConnections.HasValue)
                {
                    if (allowLocalPrinterConnections.Value !=
                        ksSettings.IsLocalPrinterConnectionAllowed.GetValueOrDefault())
                    {
                        ksSettings.IsLocalPrinterConnectionAllowed = allowLocalPrinterConnections;
                        modified = true;
                    }
                }

                // The whole settings object read above is sent back, with only the differing
                // fields changed.
                if (modified)
                {
                    Wcf.InvokeWcfThenClose<IServiceConfigSvc>(
                        svc => svc.SetKillSwitchSettings(ksSettings)
                    );
                }
            }
        }

        public void SetDnsLeakFix(bool enableDnsLeakFix)
        {
            bool isEnabled = Wcf.InvokeWcfThenClose<IServiceConfigSvc, bool>(
                svc => svc.IsDnsLeakFixEnabled()
            );

            if (enableDnsLeakFix != isEnabled)
            {
                Wcf.InvokeWcfThenClose<IServiceConfigSvc>(
                    svc => svc.EnableDnsLeakFix(enableDnsLeakFix)
                );
            }
        }
        

        public void SetSendCrashReports(bool sendCrashReports)
        {
            // Unlike the other setters, this one writes without reading the current value first.
            Wcf.InvokeWcfThenClose<IServiceConfigSvc>(
                s => s.EnableCrashReports(sendCrashReports)
            );
        }
        
        public void SetTrustedSsids(string[] trustedSsids, bool enableTrustedSsids)
        {
            Wcf.InvokeWcfThenClose<IWifiSvc>(
                Wcf.CreateNamedPipesChannel<IWifiSvc>(),
                s =>
                {
                    // The local mirror is assigned after the service call in the same lambda, so
                    // it changes only if that call returns normally.
                    s.SetTrustedSsids(trustedSsids);
                    ServiceSettings.Instance.TrustedSsids = trustedSsids;
                });

            // A separate channel carries the enable flag, so the list and the flag are sent as two
            // independent calls.
            Wcf.InvokeWcfThenClose<IWifiSvc>(
                Wcf.CreateNamedPipesChannel<IWifiSvc>(),
                s =>
                {
                    s.EnableTrustedSsids(enableTrustedSsids);
                    ServiceSettings.Instance.TrustedSsidsEnabled = enableTrustedSsids;
                });
        }

        public void SetEnforcedTrustedSsids(string[] enforcedTrustedSsids)
        {
            Wcf.InvokeWcfThenClose<IWifiSvc>(
                Wcf.CreateNamedPipesChannel<IWifiSvc>(),
                s => {
                    s.SetEnforcedTrustedSsids(enforcedTrustedSsids);
                    ServiceSettings.Instance.EnforcedTrustedSsids = enforcedTrustedSsids;
                });
        }
    }
}
