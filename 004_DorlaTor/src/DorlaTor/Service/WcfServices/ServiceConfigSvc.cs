/*
 * Lets the UI read and change service settings over WCF. KillSwitch and DnsLeakFix changes go to
 * the shared instances, are written to ServiceSettings.Instance only when they differ, and remove
 * active rules when turned off. Runtime settings are forwarded to ConfigChanged subscribers,
 * config caches go to OpenVpnConfigsCache, and crash report consent goes to App Center. One
 * instance serves all calls, which may run concurrently.
 */
using System;
using System.ServiceModel;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Service.Vpn;

namespace DorlaTor.Service.WcfServices
{
    [ServiceBehavior(IncludeExceptionDetailInFaults = true,
        InstanceContextMode = InstanceContextMode.Single,
        ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class ServiceConfigSvc : IServiceConfigSvc
    {
        public static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly KillSwitch killSwitch;
        private readonly DnsLeakFix dnsLeakFix;
        private readonly OpenVpnConfigsCache openVpnConfigsCache;

        public ServiceConfigSvc(KillSwitch killSwitch, DnsLeakFix dnsLeakFix, OpenVpnConfigsCache openVpnConfigsCache)
        {
            this.killSwitch = killSwitch;
            this.dnsLeakFix = dnsLeakFix;
            this.openVpnConfigsCache = openVpnConfigsCache;
        }

        /// <summary>
        /// Returns true, so a completed call shows the caller that the service is answering.
        /// </summary>
        public bool IsReachable()
        {
            return true;
        }

        /// <summary>
        /// Logs the settings as JSON, then raises ConfigChanged with the same fields copied into
        /// the event args; this class applies none of them itself.
        /// </summary>
        public void SetRuntimeSettings(ServiceRuntimeSettings runtimeSettings)
        {
            Logger.Info("Synchronizing with UI AppConfig changes: " + JsonConvert.SerializeObject(runtimeSettings));

            Event.RaiseEvent(this, ConfigChanged, new ServiceConfigChangedEventArgs
            {
                DnsServerIp = runtimeSettings.DnsServerIp,
                KillSwitchEnabledDefault = runtimeSettings.KillSwitchEnabledDefault,
                OpenVpnConfigTemplate = runtimeSettings.OpenVpnConfigTemplate,
                J2OpenVpnConfigTemplate = runtimeSettings.J2OpenVpnConfigTemplate,
                IKEv2NetworkOutageSeconds = runtimeSettings.IKEv2NetworkOutageSeconds,
            });
        }

        public bool IsKillSwitchEnabled()
        {
            return killSwitch.IsEnabled;
        }

        public KillSwitchSettings GetKillSwitchSettings()
        {
            return new KillSwitchSettings
            {
                IsKillSwitchEnabled = killSwitch.IsEnabled,
                IsLocalPrinterConnectionAllowed = killSwitch.IsLocalPrinterConnectionAllowed
            };
        }

        /// <summary>
        /// A null field means keep the current value. For example, IsKillSwitchEnabled null and
        /// IsLocalPrinterConnectionAllowed true, with printing currently off, changes only the
        /// printer flag. Each value is persisted only when it changes.
        /// </summary>
        public void SetKillSwitchSettings(KillSwitchSettings settings)
        {
            if (settings == null)
                return;
            
            var enabled = settings.IsKillSwitchEnabled ?? killSwitch.IsEnabled;
            if (killSwitch.IsEnabled != enabled)
            {
                Logger.Info("Changing KillSwitch state to: " + enabled);

                killSwitch.IsEnabled = enabled;
                ServiceSettings.Instance.IsNetworkKillSwitchEnabled = enabled;

                // Turning it off removes rules already in force. Turning it on only affects
                // connections bound afterwards, once they reach Connected.
                if (!enabled)
                    killSwitch.UnblockNetworkTraffic();
            }
            
            var localPrinterConnectionAllowed = settings.IsLocalPrinterConnectionAllowed ??
                                                killSwitch.IsLocalPrinterConnectionAllowed;
            if (killSwitch.IsLocalPrinterConnectionAllowed != localPrinterConnectionAllowed)
            {
                // Takes effect at the next full rule build on Connected, not on rules already
                // applied.
                killSwitch.IsLocalPrinterConnectionAllowed = localPrinterConnectionAllowed;
                ServiceSettings.Instance.IsLocalPrinterConnectionAllowed = localPrinterConnectionAllowed;
            }
        }

        public bool IsDnsLeakFixEnabled()
        {
            return dnsLeakFix.IsEnabled;
        }

        /// <summary>
        /// An unchanged value returns without logging or persisting. Disabling removes any
        /// DnsLeakFix rules at once, while enabling waits for the next Connected.
        /// </summary>
        public void EnableDnsLeakFix(bool enabled)
        {
            if (dnsLeakFix.IsEnabled == enabled)
                return;

            Logger.Info("Changing Netfilter state to: " + enabled);

            dnsLeakFix.IsEnabled = enabled;
            ServiceSettings.Instance.DnsLeakFixEnabled = enabled;

            if (!enabled)
                dnsLeakFix.UnApply();
        }

        public void CacheOpenVpnConfigs(CachedOpenVpnConfigs configs)
        {
            openVpnConfigsCache.UpdateCachedConfigs(configs);
        }

        public void EnableCrashReports(bool enabled)
        {
            // Replaces the App Center filter with one that returns this call's value, so every
            // later report is kept or dropped according to the latest call.
            Crashes.ShouldProcessErrorReport = (report) =>
            {
                return enabled;
            };
        }

        public event EventHandler<ServiceConfigChangedEventArgs> ConfigChanged;
    }
}
