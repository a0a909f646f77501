/*
 * Lets a client of a WCF service read and change the service's kill switch, DNS leak fix, Loggly
 * sending and cached OpenVPN configs. Each call hands off to the kill switch manager, DNS leak
 * fixer or config cache given to the constructor. Kill switch and printer changes are also written
 * to ServiceSettings.Instance. SetRuntimeSettings applies nothing itself and only forwards one
 * setting to subscribers of RuntimeSettingsChanged. One instance serves every call and calls may
 * run at the same time, so these collaborators can be reached from several threads at once.
 */
using System;
using System.Linq;
using System.ServiceModel;

using DorlaTor.Core.InterProcCommunication;

using DorlaTor.Service;
using NLog;
using DorlaTor.Core;

namespace ServiceConfigHosting
{
    /// <summary>
    /// A single shared instance with Multiple concurrency means no per-call state exists and calls
    /// are not serialized; exception details are returned to the client in faults.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single,
                          IncludeExceptionDetailInFaults = true,
                          ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class ServiceConfigService : IServiceConfigSvc
    {
        public static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private readonly VpnKillSwitch.KillSwitchManager killSwitchManager;
        private readonly DnsLeakFixer dnsLeakFixer;

        private readonly OpenVpnConfigCache openVpnConfigCache;

        public ServiceConfigService(
            VpnKillSwitch.KillSwitchManager killSwitchManager,
            DnsLeakFixer dnsLeakFixer,
            OpenVpnConfigCache openVpnConfigCache)
        {
            this.killSwitchManager = killSwitchManager;
            this.dnsLeakFixer = dnsLeakFixer;
            this.openVpnConfigCache = openVpnConfigCache;
        }

        /// <summary>
        /// Returns true whenever the call reaches the service, so a client can use it as a
        /// connectivity check.
        /// </summary>
        public bool IsReachable()
        {
            return true;
        }

        /// <summary>
        /// Packs the three values into event args and raises RuntimeSettingsChanged through
        /// Event.RaiseEvent, so applying the setting is left to subscribers.
        /// </summary>
        public void SetRuntimeSettings(string setting, bool isEnabled, string value)
        {
            Log.Info("Synchronizing with UI AppConfig changes");
            var settingsArgs = new RuntimeSettingsEventArgs();
            settingsArgs.SetSetting(setting);
            settingsArgs.SetIsEnabled(isEnabled);
            settingsArgs.SetValue(value);
            Event.RaiseEvent(this, RuntimeSettingsChanged, settingsArgs);
        }

        #region Settings
        //Kill switch
        public bool IsKillSwitchEnabled()
        {
            return killSwitchManager.IsKillSwitchEnabled();
        }

        public KillSwitchSettings GetKillSwitchSettings()
        {
            return new KillSwitchSettings()
            {
                IsKillSwitchEnabled = killSwitchManager.IsKillSwitchEnabled(),
                IsLocalPrinterConnectionAllowed = killSwitchManager.IsLocalPrinterConnectionAllowed,
            };
        }

        public void SetKillSwitchSettings(KillSwitchSettings settings)
        {
            if (settings == null)
                return;

            // A null property means "keep as is": it falls back to the current state, the
            // comparison below is false and nothing changes, e.g. {null, true} with the printer
            // currently disallowed updates only the printer setting.
            bool isEnabled = settings.IsKillSwitchEnabled ?? killSwitchManager.IsKillSwitchEnabled();
            if (killSwitchManager.IsKillSwitchEnabled() != isEnabled)
            {
                Log.Info("Changing KillSwitch state to: " + isEnabled);
                killSwitchManager.SetKillSwitchEnabled(isEnabled);

                // The setting is persisted only on an actual state change.
                ServiceSettings.Instance.IsNetworkKillSwitchEnabled = isEnabled;

                // Only the switch-off transition calls OnVpnStopped; enabling does not.
                if (isEnabled == false)
                {
                    killSwitchManager.OnVpnStopped();
                }
            }

            // Printer connection
            bool isPrinterAllowed = settings.IsLocalPrinterConnectionAllowed ?? killSwitchManager.IsLocalPrinterConnectionAllowed;
            if (killSwitchManager.IsLocalPrinterConnectionAllowed != isPrinterAllowed)
            {
                killSwitchManager.IsLocalPrinterConnectionAllowed = isPrinterAllowed;
                ServiceSettings.Instance.IsLocalPrinterConnectionAllowed = isPrinterAllowed;
            }
        }
        #endregion

        #region DNS
        public bool IsDnsLeakFixEnabled()
        {
            return dnsLeakFixer.IsEnabled();
        }

        public void EnableDnsLeakFix(bool enable)
        {
            // Returning early when the state already matches keeps repeated calls from logging
            // again or resetting DNS a second time.
            if (dnsLeakFixer.IsEnabled() == enable)
                return;

            Log.Info("Changing Netfilter state to: " + enable);

            dnsLeakFixer.SetEnabled(enable);

            // In case of Netfilter is disabled, reset DNS changes:
            if (enable == false)
            {
                // ResetDnsChanges is called only after SetEnabled(false), never when enabling.
                dnsLeakFixer.ResetDnsChanges();
            }
        }
        #endregion

        #region Logging
        public void EnableLoggly(bool canSend)
        {
            Log.Info("Changing {0}.{1} to {2}", nameof(DorlaTor.Core.WebApiForSmb.Loggly.LogglyTarget), nameof(DorlaTor.Core.WebApiForSmb.Loggly.LogglyTarget.CanSend), canSend);
            // CanSend is set through the type name, so it is static and affects every LogglyTarget
            // in the process.
            DorlaTor.Core.WebApiForSmb.Loggly.LogglyTarget.CanSend = canSend;
        } 
        #endregion

        #region OpenVPN Configs

        public void CacheOpenVpnConfigs(CachedOpenVpnConfigs configs)
        {
            openVpnConfigCache.CacheConfigs(configs);
        }

        #endregion

        /// <summary>
        /// Raised only by SetRuntimeSettings.
        /// </summary>
        public event EventHandler<RuntimeSettingsEventArgs> RuntimeSettingsChanged;
    }
}
