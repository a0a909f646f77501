using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Core.Vpn;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Service;
using DorlaTor.Service.Vpn;
using DorlaTor.Service.WcfServices;
using Xunit;
using Dns = DorlaTor.Service.Dns;
using OpenVPNConnection = DorlaTor.Service.Vpn.OpenVPN.OpenVPNConnection;

namespace DorlaTor.Tests.Service
{
    /// <summary>
    /// The OpenVPN job through OpenVpnConnectionSvc, created as Service.Start creates it, with
    /// Debian's openvpn connecting to a local peer. Mono has no named-pipe client, so the service
    /// is reached over net.tcp on 127.0.0.1. Its duplex channel, though, takes the reply to a
    /// callback made outside an operation (the state changes come from openvpn's management
    /// thread) for a new request and the callback never returns; so Connect and Disonnect, which
    /// bind the client's callback, are called in process under an operation context whose
    /// channel is the callback (Mono's GetCallbackChannel hands out the context's channel).
    /// </summary>
    [Collection("Service")]
    public class OpenVpnJobTests : IClassFixture<OpenVpnPeer>, IDisposable
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
        private const string Username = "openvpn-job-test";

        private readonly OpenVpnConnectionSvc svc;
        private readonly ServiceHost host;
        private readonly DuplexChannelFactory<IOpenVpnConnectionSvc> factory;
        private readonly IOpenVpnConnectionSvc client;
        private readonly Callback callback = new Callback();
        private readonly BlockingCollection<int> processIds = new BlockingCollection<int>();
        private readonly string logDir = Path.Combine(Path.GetTempPath(), "openvpn-job-test-" + Guid.NewGuid().ToString("N"));

        public OpenVpnJobTests(OpenVpnPeer peer)
        {
            Directory.CreateDirectory(logDir);
            // As Service.Start creates it; the DNS server is the one the client's runtime settings
            // would name (this machine), and the template is what they hand on.
            var dns = new Dns(IPAddress.Loopback);
            var dnsLeakFix = new DnsLeakFix { IsEnabled = ServiceSettings.Instance?.DnsLeakFixEnabled ?? true };
            svc = new OpenVpnConnectionSvc(new KillSwitch(dns), dns, dnsLeakFix, new OpenVpnConfigsCache())
            {
                OpenVpnConfigTemplate = peer.ClientTemplate
            };

            var address = $"net.tcp://127.0.0.1:{RunningService.FreePort()}/IOpenVpnConnectionSvc";
            host = new ServiceHost(svc);
            host.AddServiceEndpoint(typeof(IOpenVpnConnectionSvc), new NetTcpBinding(SecurityMode.None), address);
            host.Open();
            factory = new DuplexChannelFactory<IOpenVpnConnectionSvc>(new InstanceContext(callback), new NetTcpBinding(SecurityMode.None), address);
            client = factory.CreateChannel();
        }

        public void Dispose()
        {
            svc.DisonnectAll(true, true);
            foreach (var id in processIds.Where(Running))
            {
                Process.GetProcessById(id).Kill();
            }

            factory.Abort();
            host.Abort();
            Directory.Delete(logDir, true);
            // The configs are written beside the executable (here the test host's), in config/.
            var configDir = OpenVPNConfig.GetConfigDir(Username);
            if (Directory.Exists(configDir))
            {
                Directory.Delete(configDir, true);
            }

            var parent = Path.GetDirectoryName(configDir);
            if (Directory.Exists(parent) && !Directory.EnumerateFileSystemEntries(parent).Any())
            {
                Directory.Delete(parent);
            }
        }

        [Fact]
        public void ConnectsToThePeerReportsTheAssignedIpAndDisconnects()
        {
            var conn = Add("Peer", "secret");
            var ips = new BlockingCollection<IPAddress>();
            conn.IpAssigned += ip => ips.Add(ip);

            Assert.True(InProcess(s => s.Connect("Peer")));
            Assert.Equal(VPNConnectionState.Initializing, Next());
            Assert.Equal(VPNConnectionState.Connected, Next());
            Assert.Equal(VPNConnectionState.Connected, client.GetConnectionState("Peer"));

            // The peer's address, and the one its TUN device now has on this machine.
            Assert.True(ips.TryTake(out var assigned, Timeout));
            Assert.StartsWith("198.18.77.", assigned.ToString());
            Assert.NotEqual("198.18.77.1", assigned.ToString());
            Assert.Contains(assigned, NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(ni => ni.GetIPProperties().UnicastAddresses).Select(a => a.Address));

            InProcess(s => { s.Disonnect("Peer"); return true; });
            Assert.Equal(VPNConnectionState.Stopping, Next());
            Assert.Equal(VPNConnectionState.Stopped, Next());
            Assert.Equal(VPNConnectionState.Stopped, client.GetConnectionState("Peer"));
            Assert.False(Running(processIds.Single()));
        }

        [Fact]
        public void RefusedCredentialsAndAnUnaskedExitEndInError()
        {
            // The peer refuses the password: an Auth error, the process is told to end, and its
            // end sets Error again after Stopped.
            Add("Refused", "wrong");
            Assert.True(InProcess(s => s.Connect("Refused")));
            Assert.Equal(new[] { VPNConnectionState.Initializing, VPNConnectionState.Error, VPNConnectionState.Stopped, VPNConnectionState.Error }, Next(4));
            Assert.True(callback.Errors.TryTake(out var error, Timeout));
            Assert.Equal(ConnectionErrorType.Auth, error);
            Assert.Equal(VPNConnectionState.Error, client.GetConnectionState("Refused"));
            Assert.True(SpinWait.SpinUntil(() => !Running(processIds.Single()), Timeout));

            // openvpn ends without being asked: the connection is shut down, then set to Error.
            Add("Dropped", "secret");
            Assert.True(InProcess(s => s.Connect("Dropped")));
            Assert.Equal(new[] { VPNConnectionState.Initializing, VPNConnectionState.Connected }, Next(2));
            Process.GetProcessById(processIds.Last()).Kill();
            Assert.Equal(new[] { VPNConnectionState.Stopping, VPNConnectionState.Stopped, VPNConnectionState.Error }, Next(3));
            Assert.Equal(VPNConnectionState.Error, client.GetConnectionState("Dropped"));
        }

        private OpenVPNConnection Add(string name, string password)
        {
            client.AddConnection(new OpenVPNConfig
            {
                Name = name,
                NetworkId = name,
                DomainName = OpenVpnPeer.Name,
                Username = Username,
                VpnUsername = "user",
                Password = password,
                OpenVpnLogPath = logDir
            });
            // AddConnection is one-way.
            Assert.True(SpinWait.SpinUntil(() => client.Exists(name), Timeout));

            var connections = (Dictionary<string, OpenVPNConnection>) typeof(VpnConnectionSvc<OpenVPNConnection>)
                .GetField("connections", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(svc);
            var conn = connections[name];
            conn.OvpnProcessStarting = info => processIds.Add(info.ProcessId);
            return conn;
        }

        private T InProcess<T>(Func<IOpenVpnConnectionSvc, T> call)
        {
            using (new OperationContextScope((IContextChannel) new CallbackChannel(callback).GetTransparentProxy()))
                return call(svc);
        }

        private VPNConnectionState Next()
        {
            Assert.True(callback.States.TryTake(out var state, Timeout), "no state change");
            return state;
        }

        private VPNConnectionState[] Next(int count) => Enumerable.Range(0, count).Select(_ => Next()).ToArray();

        private static bool Running(int processId)
        {
            try
            {
                return !Process.GetProcessById(processId).HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
        private class Callback : IOpenVpnConnectionCallback
        {
            public readonly BlockingCollection<VPNConnectionState> States = new BlockingCollection<VPNConnectionState>();
            public readonly BlockingCollection<ConnectionErrorType> Errors = new BlockingCollection<ConnectionErrorType>();

            public bool CanResolveHostAddresses() => true;

            public List<byte[]> ResolveHostAddresses(string hostname) =>
                hostname == OpenVpnPeer.Name ? new List<byte[]> { IPAddress.Loopback.GetAddressBytes() } : new List<byte[]>();

            public void OnConnectionStateChanged(VPNConnectionState newState) => States.Add(newState);

            public void OnVpnServerAddressResolving()
            {
            }

            public void OnVpnServerAddressResolved(byte[] ipAddress)
            {
            }

            public void OnConnectionError(ConnectionErrorType connErrorType) => Errors.Add(connErrorType);

            public bool CanReconnect() => false;
        }
    }
}
