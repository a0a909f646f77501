/*
 * Runs a Windows service under Topshelf that offers Wi-Fi, RAS VPN, OpenVPN, configuration and
 * monitoring services to local clients over WCF named pipes under one net.pipe base address. Start
 * queues InitializeServices on the thread pool. That method builds one shared ConnectionRecorder,
 * DnsServer and DnsLeakFixer, then opens a pipe host per contract, so both connection managers
 * work on the same recorder and DNS state. Power events and client timeouts lead to suspend,
 * resume or disconnect steps on those managers. Stop drops connections first, then closes the pipe
 * hosts, then removes the firewall rules added at start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using DnsLeakFix;
using DotRas;
using i2faaRFXQNbGbuCI6Y;
using IEhVTTT2ILlZvZWk5t;
using IJY9e4tJsxsP6NJVRT;
using abHE9cnbMpJZqbHSoY;
using imyXCaJxZg6rgdg92R;
using KfSqogP3OpP2WQmkXs;
using KUC9iDNTmXrJE21LwW;
using m8f7Q2aI5p1vutTODT;
using Newtonsoft.Json;
using NLog;
using OpenVpnService;
using qODS19763EWJBjZH9k;
using DorlaTor.Core;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Service;
using Topshelf;
using VTD7m5dRnq492O9dB4;
using VyiZy2Zolf22VmxSEV;
using zVBe6afljn3RePK2GxX;

namespace ServiceHostApp
{
	public class VpnServiceHost
	{
		private static Logger Log;
		
		/// <summary>
		/// Stop leaves this host out of the bulk close and closes it on its own, with a shorter
		/// timeout.
		/// </summary>
		private ServiceHost winSvcMonServiceHost;
		
		/// <summary>
		/// Holds only hosts whose Open succeeded in OpenHost; Stop closes these.
		/// </summary>
		private readonly List<ServiceHost> serviceHosts;
		
		private readonly string baseAddress;
		
		private WifiService wifiService;
		
		private RasConnectionManager rasConnectionManager;
		
		private OpenVpnConnectionService openVpnConnectionService;
		
		private ServiceMonitor serviceMonitor;
		
		private ConnectionRecorder connectionRecorder;
		
		private DnsLeakFixer dnsLeakFixer;
		
		/// <summary>
		/// True only when Start ran on Windows 7 or later and the helper returned true; Stop
		/// removes rules only in that case.
		/// </summary>
		private bool firewallRulesAdded;
		
		private readonly PowerEventHandler powerEventHandler;
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Start()
		{
			Log.Info(string.Concat("Service version: ", Assembly.GetExecutingAssembly().GetName().Version));
			if (WinVersions.IsWin7OrHigher())
			{
				firewallRulesAdded = FirewallRuleHelper.KXLiXgRTMI();
			}
			// Setup runs off the calling thread so Start returns at once; the service fields stay
			// null until InitializeServices assigns them.
			ThreadPool.QueueUserWorkItem(InitializeServices);
			// A timeout of -1 waits forever, and executeOnlyOnce true means OnStopRequested fires
			// a single time when the handle is signalled.
			ThreadPool.RegisterWaitForSingleObject(ServiceControlHelper.klZfJvZWk5(), OnStopRequested, null, -1, true);
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Stop()
		{
			try
			{
				Log.Info("Stop sequence initiated.");
				Log.Info("Disconnecting vpn connections and reverting ip routes.");
				// Connections are dropped and routes reverted before any host closes, so nothing
				// stays routed through a tunnel the service no longer manages.
				rasConnectionManager.DisconnectAll(false, true);
				openVpnConnectionService.DisconnectAll(false, true);
				connectionRecorder.hnByFSudLP();
				dnsLeakFixer.ClearRules();
				Log.Info("Stopping service monitoring");
				serviceMonitor.StopMonitoring();
				Log.Info("Stopping service hosts");
				// The other hosts close concurrently, each with CloseHostAsync's default 30-second
				// WCF timeout, and the whole batch gets at most five minutes.
				Task[] taskList = serviceHosts.Where(IsNotMonitorHost).Select((ServiceHost s) => CloseHostAsync(s)).ToArray();
				bool hostsStopped = Task.WaitAll(taskList, TimeSpan.FromMinutes(5.0));
				Log.Info("{0} ServiceHost stopped " + (hostsStopped ? "in time" : "by timeout"), taskList.Length);
				TimeSpan monitorHostTimeout = TimeSpan.FromSeconds(5.0);
				// Close gets 5 seconds, but the wait is 10 seconds, so a Close that times out
				// still has time to reach Abort before the wait gives up.
				bool monitorHostStopped = CloseHostAsync(winSvcMonServiceHost, monitorHostTimeout).Wait(monitorHostTimeout.Add(monitorHostTimeout));
				Log.Info("winSvcMonServiceHost stopped " + (monitorHostStopped ? "in time" : "by timeout"));
				if (firewallRulesAdded)
				{
					FirewallRuleHelper.EmSiZBEaVi();
				}
			}
			catch (Exception exception)
			{
				// An exception here skips every later step, including firewall rule removal.
				Log.Error(exception);
			}
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public ServiceHost CreateNamedPipeHost(Type contractInterface, Type className, Action<NetNamedPipeBinding> customBinding = null)
		{
			// The address uses className's name, so the call in InitializeServices gives
			// baseAddress + "/IParseApiSvc".
			ServiceHost serviceHost = new ServiceHost(contractInterface, new Uri(baseAddress + "/" + className.Name));
			OpenHost(serviceHost, className, customBinding);
			return serviceHost;
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public ServiceHost CreateServiceHost(Func<object> serviceObject, Type contractInterface, Action<NetNamedPipeBinding> customBinding = null)
		{
			ServiceHost thost;
			try
			{
				// The factory runs here, so fields it assigns are set before the host opens; if it
				// throws, null is returned and nothing is added to serviceHosts.
				thost = new ServiceHost(serviceObject.Invoke(), new Uri(baseAddress + "/" + contractInterface.Name));
			}
			catch (Exception exception)
			{
				Log.Error(exception, "Failed to create WCF service host for contractInterface: {0}", contractInterface.Name);
				return null;
			}
			OpenHost(thost, contractInterface, customBinding);
			return thost;
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OpenHost(ServiceHost serviceHost, Type contractInterface, Action<NetNamedPipeBinding> customBinding = null)
		{
			// An infinite receive timeout keeps idle client sessions open, and the int.MaxValue
			// limits stop large messages from being rejected for size.
			NetNamedPipeBinding binding = new NetNamedPipeBinding
			{
				ReceiveTimeout = TimeSpan.MaxValue,
				MaxBufferSize = int.MaxValue,
				MaxBufferPoolSize = 2147483647L,
				MaxReceivedMessageSize = 2147483647L
			};
			NetNamedPipeBinding netNamedPipeBinding = binding;
			try
			{
				Wcf.DisableSecurity(netNamedPipeBinding);
				// The custom action runs after security is disabled, so it can override any
				// binding setting.
				customBinding?.Invoke(netNamedPipeBinding);
				serviceHost.AddServiceEndpoint(contractInterface, netNamedPipeBinding, contractInterface.Name);
				serviceHost.Open();
				Log.Info("Started WCF service host. contractInterface: {0}, binding: {1}", contractInterface.Name, JsonConvert.SerializeObject(netNamedPipeBinding));
				// A host that fails to open is logged but never added, so Stop will not try to
				// close it.
				serviceHosts.Add(serviceHost);
			}
			catch (Exception exception)
			{
				Log.Error(exception, "Unexpected exception while starting WCF service host. contractInterface: {0}, binding: {1}", contractInterface.Name, JsonConvert.SerializeObject(netNamedPipeBinding));
			}
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static Task CloseHostAsync(ServiceHost serviceHost, TimeSpan? wcfTimeout = null)
		{
			if (serviceHost == null)
			{
				// A null host yields a no-op task, so Task.WaitAll and Wait in Stop still work.
				return Task.Factory.StartNew(delegate
				{
				});
			}
			return Task.Factory.StartNew(delegate
			{
				TimeSpan timeout = wcfTimeout ?? TimeSpan.FromSeconds(30.0);
				try
				{
					serviceHost.Close(timeout);
				}
				catch (Exception ex)
				{
					// Abort follows a failed Close so the channel resources are still released.
					serviceHost.Abort();
					Log.Warn("Exception while stopping wcf host " + serviceHost.Description + " " + ex);
				}
			});
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool OnPowerEvent(HostControl hostControl, PowerEventArguments arguments)
		{
			Log.Info("OnPowerEvent " + arguments.EventCode);
			// Both the query and the actual suspend hand SuspendAll to the handler.
			if (arguments.EventCode == PowerEventCode.QuerySuspend || arguments.EventCode == PowerEventCode.Suspend)
			{
				powerEventHandler.zlYfbNvPFR(SuspendAll);
			}
			if (arguments.EventCode == PowerEventCode.QuerySuspendFailed)
			{
				// A suspend that was queried but then cancelled restores monitoring and
				// connections, without the DNS rule clearing that ResumeAll does.
				powerEventHandler.XHmfRr2wrp(ResumeAfterFailedSuspend);
			}
			if (arguments.EventCode == PowerEventCode.ResumeSuspend || arguments.EventCode == PowerEventCode.ResumeCritical || arguments.EventCode == PowerEventCode.ResumeAutomatic)
			{
				powerEventHandler.fQTfLHasPG(ResumeAll);
			}
			// Returning true tells Topshelf the event was accepted for every event code, handled
			// or not.
			return true;
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void OnSessionChanged(SessionChangedArguments arguments)
		{
			Log.Info("OnSessionChange: " + arguments.ReasonCode);
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void PauseServices(HostControl hostControl)
		{
			serviceMonitor.StopMonitoring();
			// Pausing drops connections but leaves every pipe host open.
			openVpnConnectionService.DisconnectAll(true, false);
			rasConnectionManager.DisconnectAll(true, false);
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public VpnServiceHost()
		{
			serviceHosts = new List<ServiceHost>();
			baseAddress = "net.pipe://localhost/" + ServiceControlHelper.Lr3fVhfoSB();
			powerEventHandler = new PowerEventHandler();
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		static VpnServiceHost()
		{
			Log = LogManager.GetCurrentClassLogger();
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void InitializeServices(object state)
		{
			WebApi.Init("YOUR_APPLICATION_ID", "YOUR_API_KEY");
			CreateServiceHost(CreateWifiService, typeof(IWifiSvc));
			// One DnsServer instance goes to the recorder and to both managers; the config handler
			// below changes its address in place.
			DnsServer dns = new DnsServer(System.Net.IPAddress.Parse("8.8.8.8"));
			connectionRecorder = new ConnectionRecorder(dns);
			dnsLeakFixer = new DnsLeakFixer();
			CreateServiceHost(delegate
			{
				// The field is assigned inside the factory, so it stays null if host creation
				// fails before the factory runs.
				rasConnectionManager = new RasConnectionManager(connectionRecorder, dns, dnsLeakFixer);
				rasConnectionManager.xFyyTe9rOv(ServiceSettings.Instance.RasReconnectDelay);
				return rasConnectionManager;
			}, typeof(IRasVpnConnectionSvc));
			ConfigCache openVpnConfigsCache = new ConfigCache();
			CreateServiceHost(() => openVpnConnectionService = new OpenVpnConnectionService(connectionRecorder, dns, dnsLeakFixer, openVpnConfigsCache), typeof(IOpenVpnConnectionSvc));
			CreateNamedPipeHost(typeof(ParseApiService), typeof(IParseApiSvc));
			// The factory assigns this local during CreateServiceHost, and the handler is attached
			// only after that.
			ServiceConfigService configSvc = null;
			CreateServiceHost(() => configSvc = new ServiceConfigService(connectionRecorder, dnsLeakFixer, openVpnConfigsCache), typeof(IServiceConfigSvc));
			configSvc.Pf2fH9kkes(delegate(object s, ConfigChangedEventArgs args)
			{
				// On each config change, the new DNS address, the kill-switch value and the
				// OpenVPN template reach the shared objects; a kill-switch value in
				// ServiceSettings takes precedence over the one in the event.
				dns.FF803Pv9l(System.Net.IPAddress.Parse(args.NyNyvdbd37()));
				connectionRecorder.TfayucxA6j(ServiceSettings.Instance.IsNetworkKillSwitchEnabled ?? args.nEqysuY4Jo());
				openVpnConnectionService.ConfigTemplate = args.aaPyQxbJle();
			});
			CreateServiceHost(CreateServiceMonitor, typeof(IServiceMonitorSvc));
			// Monitoring starts only after every host has been created, so its timeout handler can
			// reach the other services.
			serviceMonitor.StartMonitoring();
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		private object CreateWifiService()
		{
			return wifiService = new WifiService();
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		private object CreateServiceMonitor()
		{
			serviceMonitor = new ServiceMonitor();
			// OnClientConnectionTimeout is attached here before the monitor is returned and
			// hosted.
			serviceMonitor.lAn0ywic4F(OnClientConnectionTimeout);
			return serviceMonitor;
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnClientConnectionTimeout(object sender, EventArgs args)
		{
			try
			{
				Log.Warn("Client connection timeout - disconnecting vpn connections and reverting ip routes");
				// This is the same teardown as Stop, but with true as the first flag and without
				// closing hosts, so the service keeps running for later clients.
				rasConnectionManager.DisconnectAll(true, true);
				openVpnConnectionService.DisconnectAll(true, true);
				connectionRecorder.hnByFSudLP();
				dnsLeakFixer.ClearRules();
			}
			catch (Exception exception)
			{
				Log.Error(exception, "Unexpected exception while handling client connection timeout.");
			}
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnStopRequested(object state, bool timedOut)
		{
			Stop();
			// After Stop, an "sc failure" command is built for the name from IEhf8VTT2I with an
			// empty action list. When PLRfe4oERY returns non-null, the process kills itself.
			if (ServiceControlHelper.PLRfe4oERY(string.Format("sc failure {0} reset= 365 actions= \"\"", ServiceControlHelper.IEhf8VTT2I())) != null)
			{
				Process.GetCurrentProcess().Kill();
			}
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		private bool IsNotMonitorHost(ServiceHost s)
		{
			// Compares references, so only the exact winSvcMonServiceHost instance is excluded.
			return s != winSvcMonServiceHost;
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void SuspendAll()
		{
			// Monitoring stops first so a suspended client is not treated as a connection timeout.
			serviceMonitor.StopMonitoring();
			openVpnConnectionService.SuspendConnection();
			rasConnectionManager.SuspendConnection();
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void ResumeAfterFailedSuspend()
		{
			serviceMonitor.StartMonitoring();
			openVpnConnectionService.ResumeSuspendedConnection();
			rasConnectionManager.ResumeSuspendedConnection();
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void ResumeAll()
		{
			// DNS leak rules are cleared before monitoring and connections resume, and the Wi-Fi
			// service is called before the VPN connections are resumed.
			dnsLeakFixer.ClearRules();
			serviceMonitor.StartMonitoring();
			wifiService.D0G04DldyX();
			openVpnConnectionService.ResumeSuspendedConnection();
			rasConnectionManager.ResumeSuspendedConnection();
		}
	}
}
