using System;
using System.Reflection;
using System.Threading;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Core.Vpn;
using DorlaTor.Service;
using DorlaTor.Service.WcfServices;
using Topshelf;
using Xunit;

namespace DorlaTor.Tests.Service
{
    /// <summary>
    /// Power, session and shutdown events handed to the service through the host its start builds.
    /// </summary>
    [Collection("Service")]
    public class PowerAndSessionTests
    {
        private static bool Monitoring(RunningService service)
        {
            var monitor = service.Get<IServiceMonitorSvc>();
            return (bool)monitor.GetType().GetField("clientCanTimeout", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(monitor);
        }

        [Fact]
        public void SuspendEndsTheVpnConnectionAndResumeOrAFailedSuspendQueryReconnectsItAndShutdownEndsIt()
        {
            var host = HostFactory.New(Program.Configure);
            using (var dnsmasq = RasVpnJobTests.StartDnsmasq())
            using (var service = new RunningService(host))
            {
                try
                {
                    var ras = service.Get<RasVpnConnectionSvc>();
                    ras.ReconnectDelay = TimeSpan.FromSeconds(1);
                    var callback = service.ConnectRas("Suspended");

                    foreach (var (suspend, resume) in new[]
                    {
                        (PowerEventCode.Suspend, PowerEventCode.ResumeAutomatic),
                        (PowerEventCode.QuerySuspend, PowerEventCode.QuerySuspendFailed)
                    })
                    {
                        Assert.True(host.PowerEvent(suspend));
                        Assert.Equal(VPNConnectionState.Stopping, callback.Next());
                        Assert.Equal(VPNConnectionState.Stopped, callback.Next());
                        Assert.False(Monitoring(service));
                        Assert.DoesNotContain("Suspended", ras.GetActiveRasConnections());

                        Assert.True(host.PowerEvent(resume));
                        Assert.Equal(VPNConnectionState.Reconnecting, callback.Next());
                        Assert.Equal(VPNConnectionState.Connected, callback.Next());
                        service.WaitUntilCurrentRas("Suspended");
                        Assert.True(Monitoring(service));
                        Assert.Contains("Suspended", ras.GetActiveRasConnections());
                    }

                    host.Shutdown();
                    Assert.False(Monitoring(service));
                    Assert.DoesNotContain("Suspended", ras.GetActiveRasConnections());
                }
                finally
                {
                    dnsmasq.Kill();
                }
            }
        }

        [Fact]
        public void LockAndLogoffStopMonitoringTheClientAndUnlockAndLogonStartIt()
        {
            var host = HostFactory.New(Program.Configure);
            using (var service = new RunningService(host))
            {
                // Started at the end of the service's start.
                Assert.True(SpinWait.SpinUntil(() => Monitoring(service), TimeSpan.FromSeconds(10)));

                foreach (var (reason, monitoring) in new[]
                {
                    (SessionChangeReasonCode.SessionLock, false), (SessionChangeReasonCode.SessionUnlock, true),
                    (SessionChangeReasonCode.SessionLogoff, false), (SessionChangeReasonCode.SessionLogon, true)
                })
                {
                    host.SessionChanged(reason, 1);
                    Assert.Equal(monitoring, Monitoring(service));
                }
            }
        }
    }
}
