using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using nfapinet;
using Xunit;

namespace DorlaTor.Tests.Service
{
    [Collection("Service")]
    public class ServiceStartTests
    {
        [Fact]
        public void StartOpensTheFiveWcfHostsAndStopClosesThem()
        {
            var service = new DorlaTor.Service.Service();
            var hosts = (List<ServiceHost>)typeof(DorlaTor.Service.Service)
                .GetField("runningSvcHosts", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service);

            service.Start();
            // The hosts are opened on the thread pool, after Start returns.
            Assert.True(SpinWait.SpinUntil(() => hosts.Count == 5, TimeSpan.FromSeconds(30)));
            Assert.NotNull(NFAPI.EventHandler);

            var contracts = new[] { "IWifiSvc", "IRasVpnConnectionSvc", "IOpenVpnConnectionSvc", "IServiceConfigSvc", "IServiceMonitorSvc" };
            Assert.Equal(contracts, hosts.Select(h => h.Description.Endpoints.Single().Contract.Name));
            Assert.All(hosts, h => Assert.Equal(CommunicationState.Opened, h.State));
            Assert.Equal(contracts.Select(c => $"net.pipe://localhost/DorlaTor/{c}/{c}"),
                hosts.Select(h => h.Description.Endpoints.Single().Address.Uri.ToString()));

            service.Stop();
            Assert.All(hosts, h => Assert.Equal(CommunicationState.Closed, h.State));
            Assert.Null(NFAPI.EventHandler);
        }
    }
}
