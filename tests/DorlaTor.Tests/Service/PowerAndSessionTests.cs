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
    /// The service's power, session and shutdown hooks, called as Topshelf calls them.
    /// </summary>
    [Collection("Service")]
    public class PowerAndSessionTests
    {
        private static readonly HostControl Host = HostFactory.New(Program.Configure);

        private static bool Monitoring(RunningService service)
        {
            var monitor = service.Get<IServiceMonitorSvc>();
            return (bool)monitor.GetType().GetField("clientCanTimeout", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(monitor);
        }

        [Fact]
        public void SuspendEndsTheVpnConnectionAndResumeOrAFailedSuspendQueryReconnectsItAndShutdownEndsIt()
        {
            using (var dnsmasq = RasVpnJobTests.StartDnsmasq())
            using (var service = new RunningService())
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
                        Assert.True(service.Service.OnPowerEvent(Host, new PowerEventArguments(suspend)));
                        Assert.Equal(VPNConnectionState.Stopping, callback.Next());
                        Assert.Equal(VPNConnectionState.Stopped, callback.Next());
                        Assert.False(Monitoring(service));
                        Assert.DoesNotContain("Suspended", ras.GetActiveRasConnections());

                        Assert.True(service.Service.OnPowerEvent(Host, new PowerEventArguments(resume)));
                        Assert.Equal(VPNConnectionState.Reconnecting, callback.Next());
                        Assert.Equal(VPNConnectionState.Connected, callback.Next());
                        service.WaitUntilCurrentRas("Suspended");
                        Assert.True(Monitoring(service));
                        Assert.Contains("Suspended", ras.GetActiveRasConnections());
                    }

                    service.Service.OnShutdown(Host);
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
            using (var service = new RunningService())
            {
                // Started at the end of the service's start.
                Assert.True(SpinWait.SpinUntil(() => Monitoring(service), TimeSpan.FromSeconds(10)));

                foreach (var (reason, monitoring) in new[]
                {
                    (SessionChangeReasonCode.SessionLock, false), (SessionChangeReasonCode.SessionUnlock, true),
                    (SessionChangeReasonCode.SessionLogoff, false), (SessionChangeReasonCode.SessionLogon, true)
                })
                {
                    service.Service.OnSessionChanged(new SessionChangedArguments(reason, 1));
                    Assert.Equal(monitoring, Monitoring(service));
                }
            }
        }
    }
}
