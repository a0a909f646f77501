using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Service.WcfServices;
using Xunit;
using static DorlaTor.Tests.Service.NetfilterRulesTests;

namespace DorlaTor.Tests.Service
{
    [Collection("Service")]
    public class ServiceMonitorTests : IDisposable
    {
        private readonly SettingsRestorer settings = new SettingsRestorer();

        public void Dispose() => settings.Dispose();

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
                    Assert.True(SpinWait.SpinUntil(() => !Tcp("203.0.113.5", 443), TimeSpan.FromSeconds(10)));

                    // The client's last call: 30 s after it, the service takes the client for gone.
                    var lastCall = Stopwatch.StartNew();
                    Assert.Equal(Process.GetCurrentProcess().Id, service.Get<IServiceMonitorSvc>().ReachService());

                    Assert.True(SpinWait.SpinUntil(() => !ras.GetActiveRasConnections().Contains("Monitored"), TimeSpan.FromSeconds(40)));
                    Assert.True(lastCall.Elapsed >= TimeSpan.FromSeconds(30));
                    // Then the kill switch and the DNS leak fix are lifted.
                    Assert.True(SpinWait.SpinUntil(() => Tcp("203.0.113.5", 443) && Udp("203.0.113.53", 53), TimeSpan.FromSeconds(5)));
                }
                finally
                {
                    dnsmasq.Kill();
                }
            }
        }
    }
}
