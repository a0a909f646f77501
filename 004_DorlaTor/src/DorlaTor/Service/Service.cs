/*
 * Runs the background service under Topshelf: it owns the VPN, kill-switch, DNS-leak and
 * monitoring components and exposes each one through a WCF named-pipe host. Start calls
 * Netfilter.Init on Windows 7 or later, then builds the components and hosts on a thread-pool
 * thread, feeding configuration changes and monitor timeouts back into them. It also registers a
 * wait on a stop event that runs Stop, adjusts the service failure settings and, if that command
 * was scheduled, kills the process. The power, session and shutdown listeners use the same fields
 * that the background initialization assigns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Service.Diagnostics;
using DorlaTor.Service.NetworkFiltering;
using DorlaTor.Service.SingleInstance;
using DorlaTor.Service.Vpn;
using DorlaTor.Service.WcfServices;
using Topshelf;

namespace DorlaTor.Service
{
    public class Service
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Holds only hosts whose Open succeeded; Stop closes every one of them except
        /// winSvcMonServiceHost.
        /// </summary>
        private readonly List<ServiceHost> runningSvcHosts = new List<ServiceHost>();
        /// <summary>
        /// Each host's base address appends the contract interface name to this pipe root, so every
        /// contract gets its own pipe address.
        /// </summary>
        private readonly string baseWcfAddress = $"net.pipe://localhost/{Utils.GetUiExeName()}";
        private ServiceHost winSvcMonServiceHost;
        private WifiSvc wifiSvc;
        private RasVpnConnectionSvc rasVpnConnectionSvc;
        private OpenVpnConnectionSvc openVpnConnectionSvc;
        private ServiceMonitorSvc serviceMonitorSvc;
        private KillSwitch killSwitch;
        private DnsLeakFix dnsLeakFix;
        /// <summary>
        /// True only when Netfilter.Init ran on Windows 7 or later and reported success; Stop calls
        /// Netfilter.UnInit only in that case.
        /// </summary>
        private bool netFilterInitialized;
        /// <summary>
        /// One instance for the service's lifetime, so repeated or overlapping power notifications
        /// share the same pending suspend and resume tasks.
        /// </summary>
        private readonly PowerEventsHandler powerEventsHandler = new PowerEventsHandler();

        public void Start()
        {
            if (WinVersions.IsWin7OrHigher())
            {
                netFilterInitialized = Netfilter.Init();
            }

            //avoid blocking SCM, doing init work in background thread
            ThreadPool.QueueUserWorkItem(st =>
            {
                //create WifiSvc.
                CreateAndStartWcfServiceHost(() => wifiSvc = new WifiSvc(), typeof(IWifiSvc));

                // One Dns object is shared by the kill switch and both VPN services, so the
                // ConfigChanged handler can retarget all of them by changing its DnsServerIp.
                var dns = new Dns(IPAddress.Parse("8.8.8.8"));
                // A printer setting missing from the file (null) keeps local printer connections
                // disallowed, while a missing DNS leak fix setting below defaults to enabled.
                killSwitch = new KillSwitch(dns)
                {
                    IsLocalPrinterConnectionAllowed = ServiceSettings.Instance.IsLocalPrinterConnectionAllowed ?? false
                };
                dnsLeakFix = new DnsLeakFix
                {
                    IsEnabled = ServiceSettings.Instance.DnsLeakFixEnabled ?? true
                };


                // The factory lambda assigns the field as a side effect before the host is built,
                // so the field is set even if opening the host later fails.
                CreateAndStartWcfServiceHost(() => rasVpnConnectionSvc = new RasVpnConnectionSvc(killSwitch, dns, dnsLeakFix)
                {
                    ReconnectDelay = ServiceSettings.Instance.RasReconnectDelay
                }, typeof(IRasVpnConnectionSvc));

                var openVpnConfigsCache = new OpenVpnConfigsCache();
                //create OpenVpnConnectionSvc.
                CreateAndStartWcfServiceHost(() => openVpnConnectionSvc = new OpenVpnConnectionSvc(killSwitch, dns, dnsLeakFix, openVpnConfigsCache), typeof(IOpenVpnConnectionSvc));


                // Assigned by the factory lambda below; the ConfigChanged subscription runs only
                // after that host has been created and started.
                ServiceConfigSvc configSvc = null;
                //create ServiceConfigSvc.
                CreateAndStartWcfServiceHost(() => configSvc = new ServiceConfigSvc(killSwitch, dnsLeakFix, openVpnConfigsCache), typeof(IServiceConfigSvc));
                configSvc.ConfigChanged += (s, args) =>
                {
                    dns.DnsServerIp = IPAddress.Parse(args.DnsServerIp);
                    // A value stored in the service settings wins over the event's default. For
                    // example, a stored false with KillSwitchEnabledDefault true leaves the kill
                    // switch disabled; only a null setting uses the default.
                    killSwitch.IsEnabled = ServiceSettings.Instance.IsNetworkKillSwitchEnabled ?? args.KillSwitchEnabledDefault;
                    openVpnConnectionSvc.OpenVpnConfigTemplate = args.OpenVpnConfigTemplate;
                    openVpnConnectionSvc.J2OpenVpnConfigTemplate = args.J2OpenVpnConfigTemplate;
                    rasVpnConnectionSvc.Ikev2NetworkOutageSeconds = args.IKEv2NetworkOutageSeconds;
                };

                //create and start serviceMonitorSvc.
                CreateAndStartWcfServiceHost(() =>
                {
                    serviceMonitorSvc = new ServiceMonitorSvc();
                    // Cleanup for a client timeout. The catch keeps a failure from escaping into
                    // the monitor's event raise, but any steps after the failing one are skipped.
                    serviceMonitorSvc.ClientConnectionTimeout += (a, c) =>
                    {
                        try
                        {
                            //disconnect vpn connections, revert ip routes, and remove killswitch rules created by us,
                            //in case ui was terminated without properly disconnecting/cleaning
                            logger.Warn("Client connection timeout - disconnecting vpn connections and reverting ip routes");
                            rasVpnConnectionSvc.DisonnectAll(true, true);
                            openVpnConnectionSvc.DisonnectAll(true, true);
                            killSwitch.UnblockNetworkTraffic();
                            dnsLeakFix.UnApply();
                        }
                        catch (Exception e)
                        {
                            logger.Error(e, "Unexpected exception while handling client connection timeout.");
                        }//end - catch all
                    };
                    // Returning the instance makes WCF host this one object, so clients, the
                    // timeout handler and the listeners all act on the same ServiceMonitorSvc.
                    return serviceMonitorSvc;
                }, typeof(IServiceMonitorSvc));

                // Start Service monitoring
                serviceMonitorSvc.StartMonitoring();

            });

            //stop service if stopEvent is signaled
            ThreadPool.RegisterWaitForSingleObject(Utils.CreateStopEventWaitHandle(),
               (state, timeout) =>
               {
                   //stop gracefully
                   Stop();
                   //configure sc failure settings: reset the failure count after 365 seconds, with no actions
                   if (Utils.RunCmd($"sc failure {Utils.GetDefaultServiceName()} reset= 365 actions= \"\"") != null)
                   {
                       //if sc command was scheduled, then kill this process
                       System.Diagnostics.Process.GetCurrentProcess().Kill();
                   }
                   //don't kill this process if sc command failed to schedule
               }, null/*state*/, Timeout.Infinite, true);
        }

        /// <summary>
        /// Everything runs inside one try block, so an exception at any step skips all later
        /// teardown steps and is only logged.
        /// </summary>
        public void Stop()
        {
            try
            {
                logger.Info("Stop sequence initiated.");

                logger.Info("Disconnecting vpn connections and reverting ip routes.");
                rasVpnConnectionSvc.DisonnectAll(false, true);
                openVpnConnectionSvc.DisonnectAll(false, true);

                //remove killswitch firewall rules
                killSwitch.UnblockNetworkTraffic();

                //revert to original dnsconfig
                dnsLeakFix.UnApply();

                logger.Info("Stopping service monitoring");
                serviceMonitorSvc.StopMonitoring();

                logger.Info("Stopping service hosts");

                // stop non winSvcMonServiceHost
                var tasks = runningSvcHosts
                    .Where(s => s != winSvcMonServiceHost)
                    .Select(s => StopWcfServiceHost(s))
                    .ToArray();

                // Each non-monitor host closes on its own task with the 30-second default, all in
                // parallel. WaitAll gives up after five minutes and returns false, leaving any
                // unfinished closes running.
                var wcfHostTimeout = TimeSpan.FromMinutes(5);
                var stopped = Task.WaitAll(tasks, wcfHostTimeout);
                logger.Info("{0} ServiceHost stopped " + (stopped ? "in time" : "by timeout"), tasks.Length);

                // stop winSvcMonServiceHost
                wcfHostTimeout = TimeSpan.FromSeconds(5);
                // Close gets 5 seconds and the wait gets 5 + 5 = 10 seconds, which leaves room for
                // Abort to run after a Close that timed out or threw.
                var winMonHostTimeout = wcfHostTimeout.Add(wcfHostTimeout);
                stopped = StopWcfServiceHost(winSvcMonServiceHost, wcfHostTimeout).Wait(winMonHostTimeout);
                logger.Info("winSvcMonServiceHost stopped " + (stopped ? "in time" : "by timeout"));

                if (netFilterInitialized)
                {
                    Netfilter.UnInit();
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        #region wcf stuff
        /// <summary>
        /// WCF creates service instances from the type itself. The host is returned even if opening
        /// failed, since StartWcfServiceHost only logs that error; such a host is not in
        /// runningSvcHosts.
        /// </summary>
        public ServiceHost CreateAndStartWcfServiceHost(Type serviceType, Type contractInterfaceType, Action<NetNamedPipeBinding> configureBinding = null)
        {
            var addrUri = new Uri(baseWcfAddress + "/" + contractInterfaceType.Name);
            var host = new ServiceHost(serviceType, addrUri);
            StartWcfServiceHost(host, contractInterfaceType, configureBinding);
            return host;
        }

        public ServiceHost CreateAndStartWcfServiceHost(Func<object> createServiceInstance, Type contractInterfaceType, Action<NetNamedPipeBinding> configureBinding = null)
        {
            ServiceHost host;
            try
            {
                var addrUri = new Uri(baseWcfAddress + "/" + contractInterfaceType.Name);
                // The factory runs here, so an exception from the service constructor is caught
                // below and turned into a null return, with no host started.
                host = new ServiceHost(createServiceInstance(), addrUri);
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to create WCF service host for contractInterface: {0}", contractInterfaceType.Name);
                return null;
            }

            StartWcfServiceHost(host, contractInterfaceType, configureBinding);
            return host;
        }

        /// <summary>
        /// Builds a named-pipe binding with no receive timeout and int.MaxValue size limits.
        /// configureBinding runs after these defaults and after Wcf.DisableSecurity, so it can
        /// override either. A failure is logged with the binding serialized to JSON, and the host
        /// is neither aborted nor tracked.
        /// </summary>
        private void StartWcfServiceHost(ServiceHost host, Type contractInterfaceType, Action<NetNamedPipeBinding> configureBinding = null)
        {
            var binding = new NetNamedPipeBinding
            {
                ReceiveTimeout = TimeSpan.MaxValue,
                MaxBufferSize = int.MaxValue,
                MaxBufferPoolSize = int.MaxValue,
                MaxReceivedMessageSize = int.MaxValue,
            };

            try
            {
                Wcf.DisableSecurity(binding);
                configureBinding?.Invoke(binding);
                host.AddServiceEndpoint(contractInterfaceType, binding, contractInterfaceType.Name);
                host.Open();
                logger.Info("Started WCF service host. contractInterface: {0}, binding: {1}", contractInterfaceType.Name, Newtonsoft.Json.JsonConvert.SerializeObject(binding));
                runningSvcHosts.Add(host);
            }
            catch (Exception e)
            {
                logger.Error(e, "Unexpected exception while starting WCF service host. contractInterface: {0}, binding: {1}",
                    contractInterfaceType.Name, Newtonsoft.Json.JsonConvert.SerializeObject(binding));
            }
        }

        /// <summary>
        /// Closes a host on a thread-pool task, using the given timeout or 30 seconds. If Close
        /// throws, including on timeout, the host is aborted and a warning is logged. A null host
        /// gets an empty completed task, so callers can wait on it uniformly.
        /// </summary>
        private static Task StopWcfServiceHost(ServiceHost serviceHost, TimeSpan? wcfTimeout = null)
        {
            if (serviceHost == null)
            {
                return Task.Factory.StartNew(() => { });
            }

            return Task.Factory.StartNew(() =>
            {
                var closeTimeout = wcfTimeout ?? TimeSpan.FromSeconds(30);
                try
                {
                    serviceHost.Close(closeTimeout);
                }
                catch (Exception e)
                {
                    serviceHost.Abort();
                    logger.Warn("Exception while stopping wcf host " + serviceHost.Description + " " + e);
                }
            });
        }
        #endregion
        #region Listeners
        /// <summary>
        /// Topshelf power callback. QuerySuspend and Suspend both reach OnSuspend, so only the
        /// first starts suspend work. QuerySuspendFailed undoes that work synchronously. Any of the
        /// three resume codes schedules resume work behind the pending suspend, and later resume
        /// codes are skipped.
        /// </summary>
        public bool OnPowerEvent(HostControl control, PowerEventArguments arg)
        {
            logger.Info("OnPowerEvent " + arg.EventCode.ToString());

            if (arg.EventCode == PowerEventCode.QuerySuspend || arg.EventCode == PowerEventCode.Suspend)
            {
                powerEventsHandler.OnSuspend(() =>
                {
                    // Runs on a background task started by PowerEventsHandler; monitoring stops
                    // before the VPN services are suspended.
                    serviceMonitorSvc.StopMonitoring();
                    openVpnConnectionSvc.Suspend();
                    rasVpnConnectionSvc.Suspend();
                });
            }

            if (arg.EventCode == PowerEventCode.QuerySuspendFailed)
            {
                powerEventsHandler.OnSuspendCanceled(() =>
                {
                    serviceMonitorSvc.StartMonitoring();
                    openVpnConnectionSvc.Resume();
                    rasVpnConnectionSvc.Resume();
                });
            }

            if (arg.EventCode == PowerEventCode.ResumeSuspend || arg.EventCode == PowerEventCode.ResumeCritical || arg.EventCode == PowerEventCode.ResumeAutomatic)
            {
                // Runs as a continuation after the suspend work, and only if that work did not
                // throw. DNS configuration is restored before monitoring restarts, and the Wi-Fi
                // security check is started without waiting for its result.
                powerEventsHandler.OnResume(() =>
                {
                    // revert to original dnsconfig
                    dnsLeakFix.UnApply();
                    // start service monitoring
                    serviceMonitorSvc.StartMonitoring();

                    wifiSvc.CheckCurrentWifiConnectionSecurityAsync();
                    openVpnConnectionSvc.Resume();
                    rasVpnConnectionSvc.Resume();
                });
            }
            return true;//should return true otherwise windows may deny the suspension request from windows system
        }

        /// <summary>
        /// Lock and logoff pause client monitoring, and unlock and logon restart it; every other
        /// reason code is only logged.
        /// </summary>
        public void OnSessionChanged(SessionChangedArguments arg)
        {
            logger.Info("OnSessionChange: " + arg.ReasonCode.ToString());
            if (arg.ReasonCode == SessionChangeReasonCode.SessionLock || arg.ReasonCode == SessionChangeReasonCode.SessionLogoff)
            {
                serviceMonitorSvc.StopMonitoring();
            }
            if (arg.ReasonCode == SessionChangeReasonCode.SessionUnlock || arg.ReasonCode == SessionChangeReasonCode.SessionLogon)
            {
                serviceMonitorSvc.StartMonitoring();
            }
        }

        /// <summary>
        /// Unlike Stop, this leaves kill-switch rules, DNS configuration and the WCF hosts
        /// untouched, and it passes the opposite flags (true, false) to DisonnectAll.
        /// </summary>
        public void OnShutdown(HostControl hostControl)
        {
            serviceMonitorSvc.StopMonitoring();
            openVpnConnectionSvc.DisonnectAll(true, false);
            rasVpnConnectionSvc.DisonnectAll(true, false);
        }
        #endregion
    }
}
