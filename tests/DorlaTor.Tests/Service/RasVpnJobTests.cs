using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.ServiceModel;
using System.Threading;
using DorlaTor.Core;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Core.Vpn;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Service.WcfServices;
using Xunit;

namespace DorlaTor.Tests.Service
{
    /// <summary>
    /// The RAS VPN job: the service's RasVpnConnectionSvc, as Service.Start creates it, called over
    /// a TCP loopback endpoint (Mono has no named-pipe client); Connect and Disonnect, whose
    /// callbacks come from the dialer's threads, are called in process inside an operation context
    /// whose callback channel is the test's. Server names resolve through the service's DNS server
    /// setting, pointed at a dnsmasq on a loopback address of its own.
    /// </summary>
    [Collection("Service")]
    public class RasVpnJobTests
    {
        internal const string DnsServer = "127.0.6.53";
        private static readonly IPAddress VpnServer = IPAddress.Parse("127.0.6.9");
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

        public sealed class Callback : IVpnConnectionCallback
        {
            public readonly BlockingCollection<VPNConnectionState> States = new BlockingCollection<VPNConnectionState>();
            public readonly ConcurrentQueue<IPAddress> Resolved = new ConcurrentQueue<IPAddress>();

            public bool CanResolveHostAddresses() => false;

            public List<byte[]> ResolveHostAddresses(string hostname) => null;

            public void OnConnectionStateChanged(VPNConnectionState newState) => States.Add(newState);

            public void OnVpnServerAddressResolving() { }

            public void OnVpnServerAddressResolved(byte[] ipAddress) => Resolved.Enqueue(new IPAddress(ipAddress));

            public void OnConnectionError(ConnectionErrorType connErrorType) { }

            public VPNConnectionState Next()
            {
                Assert.True(States.TryTake(out var state, Timeout), "no state change");
                return state;
            }
        }

        internal static Process StartDnsmasq()
        {
            var dnsmasq = Process.Start(new ProcessStartInfo("/usr/sbin/dnsmasq",
                $"--no-daemon --conf-file=/dev/null --pid-file= --listen-address={DnsServer} --bind-interfaces " +
                $"--no-resolv --no-hosts --address=/vpn.test/{VpnServer}")
            {
                UseShellExecute = false,
                RedirectStandardError = true
            });
            // It says "started" once it listens.
            string line;
            while ((line = dnsmasq.StandardError.ReadLine()) != null && !line.Contains("started"))
            {
            }
            Assert.NotNull(line);
            return dnsmasq;
        }

        [Fact]
        public void Ikev2L2tpAndPptpConnectionsAreAddedConnectedQueriedAndDisconnected()
        {
            using (var dnsmasq = StartDnsmasq())
            using (var service = new RunningService())
            {
                service.ConfigSvc.SetRuntimeSettings(new ServiceRuntimeSettings { DnsServerIp = DnsServer });
                var svc = service.Get<RasVpnConnectionSvc>();
                var callback = new Callback();
                var channel = (IContextChannel)new CallbackChannel(callback).GetTransparentProxy();
                var address = $"net.tcp://127.0.0.1:{RunningService.FreePort()}/{nameof(IRasVpnConnectionSvc)}";
                var binding = new NetTcpBinding(SecurityMode.None);
                var host = new ServiceHost(svc);
                host.AddServiceEndpoint(typeof(IRasVpnConnectionSvc), binding, address);
                var factory = new DuplexChannelFactory<IRasVpnConnectionSvc>(new InstanceContext(callback), binding, address);
                try
                {
                    host.Open();
                    var client = factory.CreateChannel();
                    // IKEv2 leaves the server's name to the system's resolver, so it is given by address.
                    var connections = new (string Name, string Address, Action<RasVPNConfig> Add)[]
                    {
                        ("Test IKEv2", VpnServer.ToString(), client.AddIkev2Connection),
                        ("Test L2TP", "l2tp.vpn.test", client.AddL2tpConnection),
                        ("Test PPTP", "pptp.vpn.test", client.AddPptpConnection),
                    };
                    foreach (var (name, server, add) in connections)
                    {
                        add(new RasVPNConfig { Name = name, Address = server, VpnUsername = "user", Password = "secret", L2tpSec = "psk" });
                        Assert.True(SpinWait.SpinUntil(() => client.Exists(name), Timeout));

                        using (new OperationContextScope(channel))
                            Assert.True(svc.Connect(name));
                        Assert.Equal(VPNConnectionState.Initializing, callback.Next());
                        Assert.Equal(VPNConnectionState.Connected, callback.Next());
                        Assert.Contains(VpnServer, callback.Resolved);
                        while (callback.Resolved.TryDequeue(out _))
                        {
                        }

                        Assert.Equal(VPNConnectionState.Connected, client.GetConnectionState(name));
                        Assert.Contains(name, client.GetActiveRasConnections());
                        Assert.True(client.GetConnectionDuration(name) > TimeSpan.Zero);
                        Assert.Contains(name, client.GetPhonebookEntries());
                        client.RemovePhonebookEntries(new List<string> { name });
                        Assert.DoesNotContain(name, client.GetPhonebookEntries());

                        using (new OperationContextScope(channel))
                            svc.Disonnect(name);
                        Assert.Equal(VPNConnectionState.Stopping, callback.Next());
                        Assert.Equal(VPNConnectionState.Stopped, callback.Next());
                        Assert.Equal(VPNConnectionState.Stopped, client.GetConnectionState(name));
                        Assert.DoesNotContain(name, client.GetActiveRasConnections());
                        Assert.Equal(TimeSpan.Zero, client.GetConnectionDuration(name));
                    }

                    Assert.False(client.Connect("Never added"));
                    Assert.Equal(VPNConnectionState.Stopped, client.GetConnectionState("Never added"));
                    Assert.Empty(callback.States);
                }
                finally
                {
                    factory.Abort();
                    host.Abort();
                    dnsmasq.Kill();
                }
            }
        }
    }
}
