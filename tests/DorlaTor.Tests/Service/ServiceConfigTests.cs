using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Service;
using DorlaTor.Service.Vpn;
using DorlaTor.Service.WcfServices;
using Microsoft.AppCenter.Crashes;
using Xunit;

namespace DorlaTor.Tests.Service
{
    [Collection("Service")]
    public class ServiceConfigTests : IClassFixture<RunningService>
    {
        private readonly RunningService service;

        public ServiceConfigTests(RunningService service)
        {
            this.service = service;
        }

        [Fact]
        public void RuntimeSettingsReachTheDnsKillSwitchOpenVpnAndRasServices()
        {
            var config = service.Get<IServiceConfigSvc>();
            var ras = service.Get<RasVpnConnectionSvc>();
            var openVpn = service.Get<OpenVpnConnectionSvc>();
            var dns = (DorlaTor.Service.Dns)typeof(RasVpnConnectionSvc).GetField("dns", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ras);
            Assert.True(config.IsReachable());

            config.SetRuntimeSettings(new ServiceRuntimeSettings
            {
                DnsServerIp = "127.0.0.53",
                KillSwitchEnabledDefault = true,
                OpenVpnConfigTemplate = "remote {$DNS} 1194",
                J2OpenVpnConfigTemplate = "remote j2.{$DNS} 443",
                IKEv2NetworkOutageSeconds = 45
            });

            Assert.Equal(IPAddress.Parse("127.0.0.53"), dns.DnsServerIp);
            // The user's own kill-switch choice, when there is one, wins over the default.
            Assert.Equal(ServiceSettings.Instance.IsNetworkKillSwitchEnabled ?? true, config.GetKillSwitchSettings().IsKillSwitchEnabled);
            Assert.Equal("remote {$DNS} 1194", openVpn.OpenVpnConfigTemplate);
            Assert.Equal("remote j2.{$DNS} 443", openVpn.J2OpenVpnConfigTemplate);
            Assert.Equal(45, ras.Ikev2NetworkOutageSeconds);

            // A DNS server that is no IP address is refused, and the service keeps the one it has.
            Assert.Throws<FormatException>(() => config.SetRuntimeSettings(new ServiceRuntimeSettings { DnsServerIp = "dns.vpn.test" }));
            Assert.Equal(IPAddress.Parse("127.0.0.53"), dns.DnsServerIp);
        }

        [Fact]
        public void EnableCrashReportsDecidesWhetherCrashReportsAreSent()
        {
            var config = service.Get<IServiceConfigSvc>();

            config.EnableCrashReports(false);
            Assert.False(Crashes.ShouldProcessErrorReport(new ErrorReport()));

            config.EnableCrashReports(true);
            Assert.True(Crashes.ShouldProcessErrorReport(new ErrorReport()));
        }

        [Fact]
        public void OpenVpnConfigsAreCachedPerUser()
        {
            var config = service.Get<IServiceConfigSvc>();
            var users = new[] { "alice-" + Guid.NewGuid().ToString("N"), "bob-" + Guid.NewGuid().ToString("N") };
            try
            {
                foreach (var user in users)
                {
                    config.CacheOpenVpnConfigs(new CachedOpenVpnConfigs
                    {
                        Username = user,
                        Configs = new Dictionary<string, string> { ["NL"] = "remote {$DNS} # " + user },
                        UpdatedAt = DateTime.UtcNow
                    });
                }

                // What the OpenVPN service reads when it adds a connection of that user.
                foreach (var user in users)
                {
                    Assert.Equal("remote {$DNS} # " + user, new OpenVpnConfigsCache().GetConfigs(user).Configs["NL"]);
                }
            }
            finally
            {
                foreach (var user in users)
                {
                    Directory.Delete(OpenVPNConfig.GetConfigDir(user), true);
                }
            }
        }
    }
}
