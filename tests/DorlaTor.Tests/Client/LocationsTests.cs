extern alias client;

using System;
using System.IO;
using System.Linq;
using client::DorlaTor;
using DorlaTor.Core.WebApiForLorrevex;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Tests.WebApi;
using Newtonsoft.Json;
using Xunit;
using WebApiFactory = DorlaTor.Core.WebApiInterface.WebApi;

namespace DorlaTor.Tests.Client
{
    [Collection("WebApi")]
    public class LocationsTests
    {
        private readonly StandInFixture standIn;

        public LocationsTests(StandInFixture standIn)
        {
            this.standIn = standIn;
        }

        [Fact]
        public void LocationsAreGroupedAndGetTheirServersForEachProtocol() => standIn.Run(() =>
        {
            var client = WebApiFactory.NewLorrevexWebApiClient();
            var installationId = Guid.NewGuid().ToString();
            client.CreateInstallation(installationId, new GeoIpInfo(), "1.0.0", "DorlaTor");
            var auth = new LorrevexWebApiAuth(null, Guid.NewGuid().ToString("N") + "@mail.test", "secret1");
            IWebApiUser user = client.SignUp(auth, installationId, "device").User;

            var locations = new VpnLocations(client.GetAppConfig(), client.GetVpnConfigs(auth, null), new GeoIpInfo { CountryCode = "ZZ" });

            Assert.Equal(new[] { "loc-a", "loc-b", "loc-c" }, locations.All.Select(l => l.Id));
            Assert.Equal(new[] { true, true, false }, locations.All.Select(locations.IsRecommended));
            Assert.False(locations.All.Any(locations.IsPrivate));
            Assert.Equal("loc-a", locations.Nearest.Id);
            Assert.InRange(locations.GetFlagPosition(locations.Nearest).Value.X, 0.2f, 0.3f);

            var c = locations.All.Last();
            var l2tp = locations.GetRasVpnConfig(c, ProtocolType.L2TP, user);
            var pptp = locations.GetRasVpnConfig(c, ProtocolType.PPTP, user);
            var ikev2 = locations.GetRasVpnConfig(c, ProtocolType.IKEv2, user);
            var openVpn = locations.GetOpenVpnConfig(c, user);
            Assert.Equal(new[] { "c.vpn.test" }, new[] { l2tp.Address, pptp.Address, ikev2.Address, openVpn.DomainName }.Distinct());
            Assert.Equal("c-shared-key", l2tp.L2tpSec);
            Assert.Null(pptp.L2tpSec);
            Assert.Equal(3, new[] { l2tp.Name, pptp.Name, ikev2.Name }.Distinct().Count());
            Assert.True(openVpn.IsJ2Servers);
            Assert.Equal(user.Username, openVpn.Username);
            Assert.Equal(new[] { user.VpnUsername, user.VpnPassword }, new[] { ikev2.VpnUsername, ikev2.Password });
            Assert.Equal(new[] { "Location A", "Location B", "Location C" },
                locations.GetOpenVpnConfigsToCache(user.Username, DateTime.UtcNow).Configs.Keys.OrderBy(k => k));
        });

        [Fact]
        public void AFlagCachedAgainReplacesTheOldOneWholeAndAFolderAddressIsCachedToo()
        {
            var cache = new client::DorlaTor.Misc.ImagesCache();
            var flag = new Uri("http://flags.test/zz.png");
            cache.Cache(flag, new MemoryStream(new byte[] { 1, 2, 3 }));
            cache.Cache(flag, new MemoryStream(new byte[] { 4 }));
            Assert.Equal(new byte[] { 4 }, ((MemoryStream) cache.Get(flag)).ToArray());
            var folder = new Uri("http://flags.test/zz/");
            cache.Cache(folder, new MemoryStream(new byte[] { 5 }));
            Assert.Equal(new byte[] { 5 }, ((MemoryStream) cache.Get(folder)).ToArray());
            cache.Clear();
        }

        [Fact]
        public void CachedConfigsServeUntilTheServerHasNewerOnesOrAnotherUserSignsIn() => standIn.Run(() =>
        {
            var updatedAt = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            var serverUpdatedAt = updatedAt;
            var profile = new Profile
            {
                VpnConfigs = "{\"Public\":[{\"objectId\":\"loc-x\",\"name\":\"Cached\"}],\"Username\":\"user@mail.test\"}",
                VpnConfigsUpdatedAt = updatedAt
            };
            var cache = new VpnConfigsCache("User@mail.test", profile, null, () => serverUpdatedAt);
            // Without a session the server gives no locations: these can only come from the cache.
            var auth = new LorrevexWebApiAuth(null, "user@mail.test", "secret1");
            var client = WebApiFactory.NewLorrevexWebApiClient();

            Assert.False(cache.IsCacheStale());
            Assert.Equal("loc-x", client.GetVpnConfigs(auth, cache).Nearest.Id);

            serverUpdatedAt = updatedAt.AddMinutes(1);
            Assert.True(cache.IsCacheStale());
            Assert.Empty(client.GetVpnConfigs(auth, cache).Public);

            Assert.True(new VpnConfigsCache("other@mail.test", profile, null, () => updatedAt).IsCacheStale());
            Assert.True(new VpnConfigsCache("user@mail.test", new Profile(), null, () => updatedAt).IsCacheStale());
        });

        [Fact]
        public void FailoverOrderFollowsTheAbTestAndKeepsOnlyKnownProtocols()
        {
            var previous = WebApiFactory.AppConfig;
            try
            {
                Assert.Equal(new[] { ProtocolType.IKEv2, ProtocolType.OPENVPN, ProtocolType.L2TP, ProtocolType.PPTP },
                    OrderFrom("{\"abTestConfig_protocolsOrder\": {\"a\": \"ikev2,openvpn,l2tp,pptp\", \"revision\": 3}}"));
                // The config may also come as a string holding the JSON; names it does not know are dropped.
                Assert.Equal(new[] { ProtocolType.L2TP, ProtocolType.IKEv2 },
                    OrderFrom("{\"abTestConfig_protocolsOrder\": \"{\\\"b\\\": \\\"wireguard,l2tp,ikev2\\\"}\"}"));
                Assert.Empty(OrderFrom("{\"abTestConfig_protocolsOrder\": {\"revision\": 1}}"));
                Assert.Empty(OrderFrom("{}"));
                WebApiFactory.AppConfig = null;
                Assert.Empty(ProtocolsFailoverOrder.GetConnectionTypesInFailoverOrder());
            }
            finally
            {
                WebApiFactory.AppConfig = previous;
            }
        }

        private static ProtocolType[] OrderFrom(string appConfigJson)
        {
            WebApiFactory.AppConfig = JsonConvert.DeserializeObject<LorrevexAppConfig>(appConfigJson);
            return ProtocolsFailoverOrder.GetConnectionTypesInFailoverOrder().Select(ProtocolTypesLookup.GetProtocolTypeByConnectionType).ToArray();
        }
    }
}
