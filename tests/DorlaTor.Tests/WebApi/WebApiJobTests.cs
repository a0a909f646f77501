using System;
using System.Linq;
using System.Net;
using System.Threading;
using DorlaTor.Core.ParseApi;
using DorlaTor.Core.WebApiForLorrevex;
using DorlaTor.Core.WebApiInterface;
using Xunit;
using WebApiFactory = DorlaTor.Core.WebApiInterface.WebApi;

namespace DorlaTor.Tests.WebApi
{
    [Collection("WebApi")]
    public class WebApiJobTests
    {
        private readonly StandInFixture standIn;

        public WebApiJobTests(StandInFixture standIn)
        {
            this.standIn = standIn;
        }

        [Fact]
        public void SignsUpLogsInReadsLocationsKeepsFavoritesAndLogsOut() => standIn.Run(() =>
        {
            var client = WebApiFactory.NewLorrevexWebApiClient();
            var config = client.GetAppConfig();
            Assert.Same(config, WebApiFactory.AppConfig);
            Assert.Equal("127.0.0.1", config.GetDomain("ZZ"));

            var installationId = Guid.NewGuid().ToString();
            var geoIp = new GeoIpInfo {CountryCode = "ZZ", TimeZone = "Etc/UTC"};
            client.CreateInstallation(installationId, geoIp, "1.0.0", "DorlaTor");
            // A second registration of the same installation answers 409, which counts as done.
            client.CreateInstallation(installationId, geoIp, "1.0.0", "DorlaTor");

            var email = Guid.NewGuid().ToString("N") + "@mail.test";
            var signUp = client.SignUp(new LorrevexWebApiAuth(null, email, "secret1"), installationId, "device-1");
            Assert.Equal(AuthenticationStatus.Success, signUp.Status);

            var wrong = Assert.Throws<CaughtWebException>(() =>
                client.Login(new LorrevexWebApiAuth(null, email, "secret2"), installationId));
            Assert.Equal(HttpStatusCode.Unauthorized, wrong.HttpStatus);
            Assert.Equal(0, wrong.ExceptionDetails.ErrorCode);

            var auth = new LorrevexWebApiAuth(null, email, "secret1");
            var login = client.Login(auth, installationId);
            Assert.Equal(AuthenticationStatus.Success, login.Status);
            Assert.Equal(auth.SessionToken, login.SessionToken);
            Assert.NotNull(login.User.VpnUsername);
            Assert.True(login.User.IsAccountActive());
            Assert.Equal(SessionStatus.Ok, client.CheckSessionStatus(auth.SessionToken).SessionStatus);

            var configs = client.GetVpnConfigs(auth, null);
            Assert.Equal(new[] {"loc-a", "loc-b", "loc-c"}, configs.Public.Select(c => c.Id));
            Assert.Equal(new[] {"loc-a", "loc-b"}, configs.Recommended.Select(c => c.Id).OrderBy(id => id));
            Assert.Equal("loc-a", configs.Nearest.Id);

            IWebApiUser user = login.User;
            user.AddLocationToFavorites("loc-b");
            Assert.True(SpinWait.SpinUntil(() => user.IsFavoriteLocation("loc-b"), 5000));
            user.RemoveLocationFromFavorites("loc-b");
            Assert.True(SpinWait.SpinUntil(() => !user.IsFavoriteLocation("loc-b"), 5000));

            var widget = client.GetSmartWidgetData(auth);
            Assert.Equal(HttpStatusCode.OK, widget.HttpStatus);
            Assert.False(string.IsNullOrEmpty(widget.Content.Title));
            Assert.True(user.CheckInternetAccess(null));

            Assert.True(WebApiFactory.NewApiClient().Logout(auth, installationId));
            Assert.Equal(SessionStatus.SessionEnded, client.CheckSessionStatus(auth.SessionToken).SessionStatus);
        });
    }
}
