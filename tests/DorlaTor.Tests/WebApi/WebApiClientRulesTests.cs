using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using DorlaTor.Core.ParseApi;
using DorlaTor.Core.WebApiForLorrevex;
using DorlaTor.Core.WebApiInterface;
using Xunit;
using WebApiFactory = DorlaTor.Core.WebApiInterface.WebApi;

namespace DorlaTor.Tests.WebApi
{
    [Collection("WebApi")]
    public class WebApiClientRulesTests
    {
        private readonly StandInFixture standIn;

        public WebApiClientRulesTests(StandInFixture standIn)
        {
            this.standIn = standIn;
        }

        [Fact]
        public void LoginIsRepeatedOnForbiddenOnlyWithTheNoLicenceCode() => standIn.Run(() =>
        {
            Assert.Equal(4, LoginAttemptsAgainstForbidden(12));
            Assert.Equal(1, LoginAttemptsAgainstForbidden(1));
        });

        [Fact]
        public void ValidationErrorCarriesTheFirstFieldMessage() => standIn.Run(() =>
        {
            var client = WebApiFactory.NewLorrevexWebApiClient();
            var error = Assert.Throws<CaughtWebException>(() =>
                client.SignUp(new LorrevexWebApiAuth(null, "short@mail.test", "123"), "installation", "device"));
            Assert.Equal((HttpStatusCode) 422, error.HttpStatus);
            Assert.Equal("Password must have at least 6 characters", error.ExceptionDetails.Message);
        });

        [Fact]
        public void AccountStatusFollowsTheBillingHeaders() => standIn.Run(() =>
        {
            var client = WebApiFactory.NewLorrevexWebApiClient();
            var installationId = Guid.NewGuid().ToString();
            client.CreateInstallation(installationId, new GeoIpInfo(), "1.0.0", "DorlaTor");
            var email = Guid.NewGuid().ToString("N") + "@mail.test";
            var signUp = client.SignUp(new LorrevexWebApiAuth(null, email, "secret1"), installationId, "device");
            Assert.True(signUp.User.AccountAndSessionStatus.IsInTrial);
            Assert.Null(signUp.User.AccountAndSessionStatus.AccountExpirationDate);

            var paidUntil = DateTimeOffset.UtcNow.AddDays(30);
            StandInFixture.Server.SetAccountStatus(email, true, paidUntil);
            var paid = client.CheckSessionStatus(signUp.SessionToken);
            Assert.False(paid.IsInTrial);
            Assert.False(paid.IsExpired);
            Assert.Equal(paidUntil, paid.AccountExpirationDate);

            StandInFixture.Server.SetAccountStatus(email, true, DateTimeOffset.UtcNow.AddDays(-1));
            var expired = client.CheckSessionStatus(signUp.SessionToken);
            Assert.Equal(SessionStatus.Ok, expired.SessionStatus);
            Assert.True(expired.IsExpired);
            var quickAuth = new LorrevexWebApiAuth(signUp.SessionToken, email, null);
            Assert.Equal(AuthenticationStatus.Expierd, client.QuickLogin(quickAuth, null, null).Status);
            var login = client.Login(new LorrevexWebApiAuth(null, email, "secret1"), installationId);
            Assert.Equal(AuthenticationStatus.Expierd, login.Status);
            Assert.False(login.User.IsAccountActive());
        });

        [Fact]
        public void VpnConfigsAreTheSameOnlyByTheirIds()
        {
            var comparer = VpnConfigEqualityComparer.Instance;
            Assert.True(comparer.Equals(Config("{objectId: 'loc-a', name: 'A'}"), Config("{objectId: 'LOC-A', name: 'B'}")));
            Assert.False(comparer.Equals(Config("{objectId: 'loc-a'}"), Config("{objectId: 'loc-b'}")));
            Assert.False(comparer.Equals(Config("{name: 'A'}"), Config("{name: 'A'}")));
            Assert.False(comparer.Equals(Config("{objectId: 'loc-a'}"), null));
            Assert.Single(new[] { Config("{objectId: 'loc-a'}"), Config("{objectId: 'LOC-A'}") }.Distinct(comparer));

            var configs = (IVpnConfigs) JsonConvert.DeserializeObject(
                "{recommended: [{objectId: 'loc-a'}, {objectId: 'loc-a'}, {name: 'A'}, {name: 'A'}]}",
                CoreType("LorrevexVpnConfigs"));
            Assert.Equal(3, configs.Recommended.Count);
        }

        private static IVpnConfig Config(string json)
        {
            return (IVpnConfig) JsonConvert.DeserializeObject(json, CoreType("LorrevexVpnConfig"));
        }

        private static Type CoreType(string name)
        {
            return typeof(WebApiFactory).Assembly.GetType("DorlaTor.Core.WebApiForLorrevex." + name, true);
        }

        /// <summary>
        /// Logs in against a listener that answers every request with 403 and the given error
        /// code, and counts the requests.
        /// </summary>
        private static int LoginAttemptsAgainstForbidden(int code)
        {
            var host = StandInFixture.FreeLoopbackHost();
            var listener = new HttpListener();
            listener.Prefixes.Add(host.ToString());
            listener.Start();
            var attempts = 0;
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    var context = listener.GetContext();
                    attempts++;
                    var body = Encoding.UTF8.GetBytes("{\"code\": " + code + ", \"message\": \"Forbidden\"}");
                    context.Response.StatusCode = 403;
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            try
            {
                var client = WebApiFactory.NewLorrevexWebApiClient();
                client.Host = host;
                var error = Assert.Throws<CaughtWebException>(() =>
                    client.Login(new LorrevexWebApiAuth(null, "user@mail.test", "secret1"), "installation"));
                Assert.Equal(code, error.ExceptionDetails.ErrorCode);
                return attempts;
            }
            finally
            {
                listener.Close();
            }
        }
    }
}
