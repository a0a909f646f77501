using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Service.WcfServices;
using nfapinet;
using Xunit;

namespace DorlaTor.Tests.Service
{
    [Collection("Service")]
    public class ServiceMonitorTests : IDisposable
    {
        private readonly SettingsRestorer settings = new SettingsRestorer();

        public void Dispose() => settings.Dispose();

        private static readonly IPEndPoint Lan = new IPEndPoint(IPAddress.Parse("192.168.1.20"), 50000);
        private static readonly uint Pid = (uint)Process.GetCurrentProcess().Id;

        private static bool Tcp(string remote) => NFAPI.TcpConnect(Lan, new IPEndPoint(IPAddress.Parse(remote), 443), Pid);

        private static bool Dns(string server) => NFAPI.UdpSend(Lan, new IPEndPoint(IPAddress.Parse(server), 53), Pid);

        [Fact]
        public void WhenTheClientStopsCallingTheServiceDisconnectsTheVpnAndLiftsTheKillSwitchAndDnsLeakFix()
        {
            using (var dnsmasq = RasVpnJobTests.StartDnsmasq())
            using (var service = new RunningService())
            {
                try
                {
                    service.ConfigSvc.SetKillSwitchSettings(new KillSwitchSettings { IsKillSwitchEnabled = true });
                    service.ConfigSvc.EnableDnsLeakFix(true);
                    service.ConnectRas("Monitored");
                    var ras = service.Get<RasVpnConnectionSvc>();
                    Assert.Contains("Monitored", ras.GetActiveRasConnections());
                    // The kill switch blocks all but the VPN once it is connected.
                    Assert.True(SpinWait.SpinUntil(() => !Tcp("203.0.113.5"), TimeSpan.FromSeconds(10)));

                    // The client's last call: 30 s after it, the service takes the client for gone.
                    var lastCall = Stopwatch.StartNew();
                    Assert.Equal(Process.GetCurrentProcess().Id, service.Get<IServiceMonitorSvc>().ReachService());

                    Assert.True(SpinWait.SpinUntil(() => !ras.GetActiveRasConnections().Contains("Monitored"), TimeSpan.FromSeconds(40)));
                    Assert.True(lastCall.Elapsed >= TimeSpan.FromSeconds(30));
                    // Then the kill switch and the DNS leak fix are lifted.
                    Assert.True(SpinWait.SpinUntil(() => Tcp("203.0.113.5") && Dns("203.0.113.53"), TimeSpan.FromSeconds(5)));
                }
                finally
                {
                    dnsmasq.Kill();
                }
            }
        }
    }
}
