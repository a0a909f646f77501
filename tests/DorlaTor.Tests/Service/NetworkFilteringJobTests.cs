using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Core.Vpn;
using DorlaTor.Service.WcfServices;
using nfapinet;
using Xunit;
using static DorlaTor.Tests.Service.NetfilterRulesTests;

namespace DorlaTor.Tests.Service
{
    /// <summary>
    /// The kill switch and the DNS leak fix, set through the service's config service and bound to a
    /// VPN connection; connection requests go through the netfilter stand-in.
    /// </summary>
    [Collection("Service")]
    public class NetworkFilteringJobTests : IDisposable
    {
        private static readonly IPAddress VpnServer = IPAddress.Parse("198.51.100.7");
        private readonly SettingsRestorer settings = new SettingsRestorer();

        public void Dispose() => settings.Dispose();

        [Fact]
        public void KillSwitchBlocksAllButTheVpnServerAndLoopbackWhenTheConnectionDrops()
        {
            using (var service = new RunningService())
            {
                service.ConfigSvc.SetKillSwitchSettings(new KillSwitchSettings { IsKillSwitchEnabled = true, IsLocalPrinterConnectionAllowed = true });
                var killSwitch = service.Field<KillSwitch>("killSwitch");
                var conn = new DrivenConnection(null);
                killSwitch.BindCallbacks(conn);
                conn.ResolveServer(VpnServer);
                conn.State.ChangeState(VPNConnectionState.Connected);
                conn.State.ChangeState(VPNConnectionState.Reconnecting);

                Assert.False(Tcp("203.0.113.5", 443));
                Assert.False(Udp("203.0.113.5", 443));
                Assert.False(NFAPI.TcpConnect(new IPEndPoint(IPAddress.Parse("fd00::20"), 50000), new IPEndPoint(IPAddress.Parse("2001:db8::5"), 443), Pid));
                Assert.True(Tcp(VpnServer.ToString(), 1194));
                Assert.True(Udp(VpnServer.ToString(), 1194));
                Assert.True(Tcp("127.0.0.1", 8080));
                // While reconnecting, name lookups go through, to find the server again.
                Assert.True(Udp("192.168.1.1", 53));
                // The printer option lets only the spooler reach the local network.
                Assert.False(Tcp("192.168.1.30", 631));

                killSwitch.UnblockNetworkTraffic();
                Assert.True(Tcp("203.0.113.5", 443));
                Assert.True(Udp("203.0.113.5", 443));
                Assert.True(Tcp("192.168.1.30", 631));
            }
        }

        [Fact]
        public void DnsLeakFixBlocksDnsToAllButTheVpnsDnsUntilUnApplied()
        {
            using (var service = new RunningService())
            {
                service.ConfigSvc.EnableDnsLeakFix(true);
                var dnsLeakFix = service.Field<DnsLeakFix>("dnsLeakFix");
                // The loopback interface stands for the VPN adapter: the VPN's DNS server is
                // reached through it.
                var conn = new DrivenConnection(NetworkInterface.GetAllNetworkInterfaces().First(ni => ni.NetworkInterfaceType == NetworkInterfaceType.Loopback));
                dnsLeakFix.BindCallbacks(conn);
                conn.ResolveServer(VpnServer);
                conn.State.ChangeState(VPNConnectionState.Connected);

                var tunnel = new IPEndPoint(IPAddress.Loopback, 50000);
                Assert.True(NFAPI.UdpSend(tunnel, new IPEndPoint(IPAddress.Parse("127.0.0.53"), 53), Pid));
                Assert.False(Udp("192.0.2.53", 53));
                Assert.False(Tcp("192.0.2.53", 53));
                Assert.True(Tcp("203.0.113.5", 443));
                Assert.True(Udp(VpnServer.ToString(), 53));
                // The original default gateway is not asked for names even through the tunnel.
                var gateway = NetworkInterface.GetAllNetworkInterfaces().Where(ni => ni.OperationalStatus == OperationalStatus.Up)
                    .SelectMany(ni => ni.GetIPProperties().GatewayAddresses).FirstOrDefault()?.Address;
                if (gateway != null)
                    Assert.False(NFAPI.UdpSend(tunnel, new IPEndPoint(gateway, 53), Pid));

                dnsLeakFix.UnApply();
                Assert.True(Udp("192.0.2.53", 53));
                Assert.True(Tcp("192.0.2.53", 53));
            }
        }

        [Fact]
        public void SettingsSetThroughTheConfigServiceSurviveARestart()
        {
            // A new application domain with the service's folder loads the settings anew, as a
            // restarted service does.
            var serviceFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "filtering-tests-service");
            Directory.CreateDirectory(serviceFolder);
            try
            {
                RunningService.InNewDomain(serviceFolder, SetSettings);
                Assert.Equal("True True False", RunningService.InNewDomain(serviceFolder, ReadSettings));
            }
            finally
            {
                // rm leaves the tests' assemblies that "bin" links to alone.
                Process.Start("rm", $"-rf \"{serviceFolder}\"").WaitForExit();
            }
        }

        private static void SetSettings()
        {
            using (var service = new RunningService())
            {
                service.ConfigSvc.SetKillSwitchSettings(new KillSwitchSettings { IsKillSwitchEnabled = true, IsLocalPrinterConnectionAllowed = true });
                service.ConfigSvc.EnableDnsLeakFix(false);
            }
        }

        private static void ReadSettings()
        {
            using (var service = new RunningService())
            {
                // The client hands its runtime settings to the service when it starts.
                service.ConfigSvc.SetRuntimeSettings(new ServiceRuntimeSettings { DnsServerIp = "192.0.2.53", KillSwitchEnabledDefault = false });
                var killSwitch = service.ConfigSvc.GetKillSwitchSettings();
                AppDomain.CurrentDomain.SetData("result",
                    $"{killSwitch.IsKillSwitchEnabled} {killSwitch.IsLocalPrinterConnectionAllowed} {service.ConfigSvc.IsDnsLeakFixEnabled()}");
            }
        }
    }
}
