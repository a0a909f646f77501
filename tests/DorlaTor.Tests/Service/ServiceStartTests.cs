using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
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
            // Started as RunningService does: the five hosts are opened on the thread pool, after
            // Start returns.
            var service = new RunningService();
            var hosts = service.Field<List<ServiceHost>>("runningSvcHosts");
            Assert.NotNull(NFAPI.EventHandler);

            var contracts = new[] { "IWifiSvc", "IRasVpnConnectionSvc", "IOpenVpnConnectionSvc", "IServiceConfigSvc", "IServiceMonitorSvc" };
            Assert.Equal(contracts, hosts.Select(h => h.Description.Endpoints.Single().Contract.Name));
            Assert.All(hosts, h => Assert.Equal(CommunicationState.Opened, h.State));
            Assert.Equal(contracts.Select(c => $"net.pipe://localhost/DorlaTor/{c}/{c}"),
                hosts.Select(h => h.Description.Endpoints.Single().Address.Uri.ToString()));

            service.Dispose();
            Assert.All(hosts, h => Assert.Equal(CommunicationState.Closed, h.State));
            Assert.Null(NFAPI.EventHandler);
        }
    }
}
