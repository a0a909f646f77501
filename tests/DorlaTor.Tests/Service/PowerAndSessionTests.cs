using System;
using System.Reflection;
using System.Threading;
using DorlaTor.Core.InterProcCommunication;
using Topshelf;
using Xunit;

namespace DorlaTor.Tests.Service
{
    /// <summary>
    /// The service's power, session and shutdown hooks, called with the arguments Topshelf hands
    /// them.
    /// </summary>
    [Collection("Service")]
    public class PowerAndSessionTests
    {
        [Fact]
        public void LockAndLogoffStopMonitoringTheClientAndUnlockAndLogonStartIt()
        {
            using (var service = new RunningService())
            {
                var monitor = service.Get<IServiceMonitorSvc>();
                var monitoring = monitor.GetType().GetField("clientCanTimeout", BindingFlags.NonPublic | BindingFlags.Instance);
                // Started at the end of the service's start.
                Assert.True(SpinWait.SpinUntil(() => (bool)monitoring.GetValue(monitor), TimeSpan.FromSeconds(10)));

                foreach (var (reason, expected) in new[]
                {
                    (SessionChangeReasonCode.SessionLock, false), (SessionChangeReasonCode.SessionUnlock, true),
                    (SessionChangeReasonCode.SessionLogoff, false), (SessionChangeReasonCode.SessionLogon, true)
                })
                {
                    service.Service.OnSessionChanged(new SessionChangedArguments(reason, 1));
                    Assert.Equal(expected, (bool)monitoring.GetValue(monitor));
                }
            }
        }
    }
}
