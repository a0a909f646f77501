extern alias client;

using System;
using System.IO;
using DorlaTor.Core;
using DorlaTor.Core.Misc;
using DorlaTor.Core.ParseApi;
using DorlaTor.Core.WebApiForLorrevex;
using DorlaTor.Tests.WebApi;
using Xunit;
using AppContext = client::DorlaTor.AppContext;
using Settings = client::DorlaTor.Settings;
using WebApiFactory = DorlaTor.Core.WebApiInterface.WebApi;

namespace DorlaTor.Tests.Client
{
    /// <summary>
    /// The login job through the core calls LoginPageVm makes (its page needs WPF), against the
    /// web API stand-in, with the profile of the settings file the client uses.
    /// </summary>
    [Collection("WebApi")]
    public class LoginTests
    {
        private readonly StandInFixture standIn;

        public LoginTests(StandInFixture standIn)
        {
            this.standIn = standIn;
        }

        [Fact]
        public void LoginKeepsTheSessionInTheProfileForAQuickLoginUntilSignOut() => standIn.Run(() =>
        {
            var file = Path.Combine(DorlaTorProcess.GetAppDataDirectory(), DorlaTorProcess.GetSettingsXmlFileName());
            // The user's own settings file is kept aside and put back afterwards.
            var userFile = File.Exists(file) ? File.ReadAllBytes(file) : null;
            File.Delete(file);
            try
            {
                var ctx = new TestAppContext();
                ctx.FetchRemoteSettings();
                Assert.True(ctx.RemoteSettingsValid);
                var client = WebApiFactory.NewLorrevexWebApiClient();
                var installationId = ctx.GetOrCreateInstallationId(client);
                Assert.Equal(installationId, new Settings(file).GetLoginProfile().WebApiInstallationId);

                var email = Guid.NewGuid().ToString("N") + "@mail.test";
                client.SignUp(new LorrevexWebApiAuth(null, email, "secret1"), installationId, Hardware.Current.LegacyId);

                // LoginPageVm's worker: log in, keep the session and VPN keys protected, save.
                var auth = new LorrevexWebApiAuth(null, email, "secret1");
                var login = client.Login(auth, installationId);
                Assert.Equal(AuthenticationStatus.Success, login.Status);
                var settings = Settings.current.GetLoginProfile();
                settings.ProtectedVpnAccessKey = login.User.VpnUsername.Protect();
                settings.ProtectedVpnSecretKey = login.User.VpnPassword.Protect();
                settings.userName = login.User.Username;
                settings.ProtectedSessionToken = auth.SessionToken.Protect();
                settings.QuickLoginEnabled = true;
                Settings.current.Save();

                // The next start logs in with the saved session alone.
                var profile = new Settings(file).GetLoginProfile();
                Assert.Equal(auth.SessionToken, profile.SessionToken);
                var quickAuth = new LorrevexWebApiAuth(profile.SessionToken, profile.userName, null);
                var quick = WebApiFactory.NewLorrevexWebApiClient().QuickLogin(quickAuth, profile.VpnAccessKey, profile.VpnSecretKey);
                Assert.Equal(AuthenticationStatus.Success, quick.Status);
                Assert.Equal(login.User.VpnPassword, quick.User.VpnPassword);

                // Sign-out: the web API ends the session, the profile forgets it.
                Assert.True(WebApiFactory.NewApiClient().Logout(quick.User.AuthDetails, profile.WebApiInstallationId));
                settings.ClearAuthData();
                Settings.current.Save();
                Assert.Null(new Settings(file).GetLoginProfile().SessionToken);
                Assert.Equal(AuthenticationStatus.Failure, client.QuickLogin(quickAuth, profile.VpnAccessKey, profile.VpnSecretKey).Status);
            }
            finally
            {
                File.Delete(file);
                if (userFile != null)
                    File.WriteAllBytes(file, userFile);
            }
        });

        /// <summary>
        /// The test host has no entry assembly to take the app's version from.
        /// </summary>
        private class TestAppContext : AppContext
        {
            public override Version CurrentAppVersion => new Version(1, 0, 0, 0);
        }
    }
}
