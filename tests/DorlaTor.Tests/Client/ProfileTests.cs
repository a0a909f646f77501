extern alias client;

using System.IO;
using client::DorlaTor;
using DorlaTor.Core.Misc;
using Xunit;

namespace DorlaTor.Tests.Client
{
    public class ProfileTests
    {
        [Fact]
        public void SettingsFileKeepsBothProfilesWithTheSecretsProtectedUntilAuthDataIsCleared()
        {
            var file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            try
            {
                var settings = new Settings(file);
                var app = settings.GetAppProfile();
                app.IsFirstStart = false;
                app.ProtocolType = ProtocolType.IKEv2;
                app.ConnectOnLaunch = true;
                app.NotifyOnReconnect = true;
                var login = settings.GetLoginProfile();
                login.userName = "user@mail.test";
                login.ProtectedSessionToken = "token-1".Protect();
                login.ProtectedVpnAccessKey = "access-1".Protect();
                login.ProtectedVpnSecretKey = "secret-1".Protect();
                login.QuickLoginEnabled = true;
                settings.Save();

                var text = File.ReadAllText(file);
                Assert.Contains("<DorlaTorSettings", text);
                Assert.DoesNotContain("token-1", text);
                Assert.DoesNotContain("secret-1", text);

                var reloaded = new Settings(file);
                app = reloaded.GetAppProfile();
                Assert.False(app.IsFirstStart);
                Assert.Equal(ProtocolType.IKEv2, app.ProtocolType);
                Assert.True(app.ConnectOnLaunch && app.NotifyOnReconnect);
                login = reloaded.GetLoginProfile();
                Assert.Equal("user@mail.test", login.userName);
                Assert.Equal(("token-1", "access-1", "secret-1"), (login.SessionToken, login.VpnAccessKey, login.VpnSecretKey));
                Assert.True(login.QuickLoginEnabled);

                login.ClearAuthData();
                reloaded.Save();
                login = new Settings(file).GetLoginProfile();
                Assert.Null(login.SessionToken ?? login.VpnAccessKey ?? login.VpnSecretKey);
                Assert.Equal("user@mail.test", login.userName);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
