using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Core.Vpn;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Service;
using DorlaTor.Service.WcfServices;
using RasVPNConnection = DorlaTor.Service.Vpn.RasVPN.RasVPNConnection;
using Topshelf;
using Xunit;

namespace DorlaTor.Tests.Service
{
    /// <summary>
    /// The tests that start the whole service, one at a time. Under Mono a stopped service still
    /// holds pool threads, where its own process would end: each net.pipe listener's accept (five
    /// in each application domain that opened them) and the wait on the stop event (one a start),
    /// some 50 by the end of a run. Mono adds pool threads beyond its minimum (the number of cores)
    /// slowly, the more slowly the more are busy and the busier the CPU: work the services queued
    /// later (the OpenVPN management connect, KillVpnExe, closing the hosts) waited up to 30 s and
    /// the tests timed out. The collection, made before its first test, raises the minimum.
    /// </summary>
    [CollectionDefinition("Service")]
    public sealed class ServiceCollection : ICollectionFixture<ServiceCollection>
    {
        public ServiceCollection()
        {
            ThreadPool.GetMinThreads(out _, out var io);
            ThreadPool.SetMinThreads(100, io);
        }
    }

    /// <summary>
    /// The whole service, started and (on Dispose) stopped through its Service class, or run by the
    /// host its start builds (HostFactory.New(Program.Configure)); its jobs are reached in process.
    /// </summary>
    public sealed class RunningService : IDisposable
    {
        private readonly DorlaTor.Service.Service service;
        private readonly List<ServiceHost> hosts;
        private readonly Host host;
        private readonly Task<TopshelfExitCode> run;

        public RunningService() : this(null)
        {
        }

        /// <summary>
        /// With a host, the host runs the service on a thread of its own, with a standard input
        /// that stays open (the host stops at its end), until Dispose stops it.
        /// </summary>
        internal RunningService(Host host)
        {
            this.host = host;
            if (host == null)
            {
                service = new DorlaTor.Service.Service();
                service.Start();
            }
            else
            {
                Console.SetIn(new OpenInput());
                run = Task.Factory.StartNew(host.Run, TaskCreationOptions.LongRunning);
                var hosted = typeof(Host).GetField("service", BindingFlags.NonPublic | BindingFlags.Instance);
                Assert.True(SpinWait.SpinUntil(() => hosted.GetValue(host) != null, TimeSpan.FromSeconds(30)));
                service = (DorlaTor.Service.Service)hosted.GetValue(host);
            }
            hosts = Field<List<ServiceHost>>("runningSvcHosts");
            Assert.True(SpinWait.SpinUntil(() => hosts.Count == 5, TimeSpan.FromSeconds(30)));
            ConfigSvc = Get<IServiceConfigSvc>();
        }

        public IServiceConfigSvc ConfigSvc { get; }

        /// <summary>The service object of the WCF host that serves T.</summary>
        public T Get<T>() => hosts.Select(h => h.SingletonInstance).OfType<T>().Single();

        /// <summary>
        /// Adds an L2TP connection to the service's RAS service and connects it as the client does,
        /// in an operation whose callback channel hands the callbacks to the returned object; its
        /// server name is resolved by the DNS server RasVpnJobTests starts.
        /// </summary>
        public RasVpnJobTests.Callback ConnectRas(string name)
        {
            ConfigSvc.SetRuntimeSettings(new ServiceRuntimeSettings { DnsServerIp = RasVpnJobTests.DnsServer });
            var ras = Get<RasVpnConnectionSvc>();
            ras.AddL2tpConnection(new RasVPNConfig { Name = name, Address = "l2tp.vpn.test", VpnUsername = "user", Password = "secret", L2tpSec = "psk" });
            var callback = new RasVpnJobTests.Callback();
            using (new OperationContextScope((IContextChannel)new CallbackChannel(callback).GetTransparentProxy()))
                Assert.True(ras.Connect(name));
            Assert.Equal(VPNConnectionState.Initializing, callback.Next());
            Assert.Equal(VPNConnectionState.Connected, callback.Next());
            WaitUntilCurrentRas(name);
            return callback;
        }

        /// <summary>
        /// Waits until the RAS service counts the connection as its connected one: its own handlers
        /// do so after the client is told.
        /// </summary>
        public void WaitUntilCurrentRas(string name)
        {
            var current = typeof(VpnConnectionSvc<RasVPNConnection>).GetField("currentConnectionName", BindingFlags.NonPublic | BindingFlags.Instance);
            Assert.True(SpinWait.SpinUntil(() => (string)current.GetValue(Get<RasVpnConnectionSvc>()) == name, TimeSpan.FromSeconds(10)));
        }

        /// <summary>A loopback port that no one listens on.</summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public T Field<T>(string name) =>
            (T)typeof(DorlaTor.Service.Service).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service);

        public void Dispose()
        {
            if (host == null)
                service.Stop();
            else
            {
                host.Stop();
                Assert.Equal(TopshelfExitCode.Ok, run.Result);
            }
        }

        /// <summary>
        /// Runs code in a new application domain whose base directory, the service's folder, is
        /// serviceFolder (its "bin" links to the tests' assemblies). There the service's static
        /// state (its settings, the stand-ins' state) starts afresh as in a new process. Returns
        /// what the code left in AppDomain.CurrentDomain.SetData("result", ...). The domain stays
        /// loaded: after unloading such domains, Mono 6.8 aborted in the next one that started the
        /// service.
        /// </summary>
        public static object InNewDomain(string serviceFolder, CrossAppDomainDelegate code)
        {
            var bin = Path.Combine(serviceFolder, "bin");
            if (!Directory.Exists(bin))
                Process.Start("ln", $"-s \"{AppDomain.CurrentDomain.BaseDirectory}\" \"{bin}\"").WaitForExit();

            var setup = AppDomain.CurrentDomain.SetupInformation;
            setup.ApplicationBase = serviceFolder;
            setup.PrivateBinPath = "bin";
            var domain = AppDomain.CreateDomain("service", null, setup);
            domain.DoCallBack(code);
            return domain.GetData("result");
        }
    }

    /// <summary>A standard input that is never at its end.</summary>
    internal sealed class OpenInput : TextReader
    {
        public override int Read()
        {
            Thread.Sleep(Timeout.Infinite);
            return -1;
        }
    }

    /// <summary>
    /// A VPN connection whose server address and state the test drives, raising the connection's
    /// own events; its adapter is the given interface.
    /// </summary>
    internal sealed class DrivenConnection : DorlaTor.Service.Vpn.Connection
    {
        private readonly NetworkInterface adapter;

        public DrivenConnection(NetworkInterface adapter)
        {
            this.adapter = adapter;
            m_name = "driven";
            Init();
        }

        public override void Connect() { }

        public override void Disconnect() { }

        public override NetworkInterface GetNetworkInterface() => adapter;

        public void ResolveServer(IPAddress address)
        {
            RaiseVpnServerAddressResolving();
            RaiseVpnServerAddressResolved(address);
        }
    }

    /// <summary>
    /// Puts back the service settings file and the settings a test changes in memory.
    /// </summary>
    internal sealed class SettingsRestorer : IDisposable
    {
        private static readonly string FilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config", "serviceSettings.json");
        private readonly string fileText = File.Exists(FilePath) ? File.ReadAllText(FilePath) : null;
        private readonly bool? killSwitch = ServiceSettings.Instance.IsNetworkKillSwitchEnabled;
        private readonly bool? printer = ServiceSettings.Instance.IsLocalPrinterConnectionAllowed;
        private readonly bool? dnsLeakFix = ServiceSettings.Instance.DnsLeakFixEnabled;

        public void Dispose()
        {
            ServiceSettings.Instance.IsNetworkKillSwitchEnabled = killSwitch;
            ServiceSettings.Instance.IsLocalPrinterConnectionAllowed = printer;
            ServiceSettings.Instance.DnsLeakFixEnabled = dnsLeakFix;
            if (fileText == null)
            {
                if (File.Exists(FilePath))
                    File.Delete(FilePath);
            }
            else
                File.WriteAllText(FilePath, fileText);
        }
    }

    /// <summary>
    /// The client's callback channel, open, handing the callbacks to the callback object: put in
    /// an operation context, it is what the service's GetCallbackChannel gives (Mono hands out the
    /// context's channel). Over Mono's duplex TCP a callback made outside an operation, as the
    /// dialer's and openvpn's are, waits for a reply that the service's own receive loop takes.
    /// </summary>
    internal sealed class CallbackChannel : RealProxy, IRemotingTypeInfo
    {
        private readonly object callback;

        public CallbackChannel(object callback) : base(typeof(IContextChannel))
        {
            this.callback = callback;
        }

        public string TypeName { get; set; }

        public bool CanCastTo(Type type, object o) => type.IsInstanceOfType(callback) || type.IsAssignableFrom(typeof(IContextChannel));

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            var result = call.MethodBase.DeclaringType.IsInstanceOfType(callback)
                ? call.MethodBase.Invoke(callback, call.Args)
                : call.MethodName == "get_State" ? CommunicationState.Opened : (object)null;
            return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
        }
    }
}
