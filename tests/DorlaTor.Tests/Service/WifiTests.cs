using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Service.WcfServices;
using SimpleWifi;
using SimpleWifi.Win32.Interop;
using Xunit;

namespace DorlaTor.Tests.Service
{
    /// <summary>
    /// Each test runs the service in a new application domain, with its own folder: only that
    /// service's Wi-Fi service sees the stand-in adapter, and its settings are its own. Beside
    /// the service, as the client, is a harmless script that notes the arguments of each start.
    /// </summary>
    [Collection("Service")]
    public class WifiTests : IDisposable
    {
        private readonly string serviceFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wifi-tests-service");

        public WifiTests()
        {
            var client = Path.Combine(serviceFolder, "DorlaTor.exe");
            Directory.CreateDirectory(serviceFolder);
            File.WriteAllText(client, "#!/bin/sh\necho \"$*\" >> \"$0.args\"\n");
            Process.Start("chmod", $"+x \"{client}\"").WaitForExit();
        }

        private string[] Starts => File.ReadAllLines(Path.Combine(serviceFolder, "DorlaTor.exe.args"));

        // rm leaves the tests' assemblies that "bin" links to alone.
        public void Dispose() => Process.Start("rm", $"-rf \"{serviceFolder}\"").WaitForExit();

        [Fact]
        public void JoiningAnOpenNetworkThatIsNotTrustedStartsTheClient()
        {
            RunningService.InNewDomain(serviceFolder, () =>
            {
                using (new RunningService())
                {
                    Wifi.SetAdapter(WifiStatus.Connected, OpenNetwork("Cafe", true));
                    WaitForStarts(1);
                }
            });

            // The service's own check at its start may see the network too, and start it twice.
            var starts = Starts;
            Assert.NotEmpty(starts);
            Assert.All(starts, args => Assert.Equal("-startReason:wifiConnected", args));
        }

        [Fact]
        public void TrustedNetworksAndTurnedOffNotificationsStartNothingAndAnUnseenNetworkStartsTheClient()
        {
            RunningService.InNewDomain(serviceFolder, () =>
            {
                // The service checks the connection once at its start: the first start.
                Wifi.SetAdapter(WifiStatus.Connected, OpenNetwork("Cafe", true));
                using (var service = new RunningService())
                {
                    WaitForStarts(1);
                    var wifi = service.Get<WifiSvc>();
                    wifi.EnableWifiNotifications(false);

                    // Trusted names are compared ignoring case.
                    wifi.EnableTrustedSsids(true);
                    wifi.SetTrustedSsids(new[] { "Home" });
                    Wifi.SetAdapter(WifiStatus.Connected, OpenNetwork("HOME", true));
                    wifi.CheckCurrentWifiConnectionSecurityAsync().Wait();

                    // Enforced trusted SSIDs hold even when the user turned trusted SSIDs off.
                    wifi.EnableTrustedSsids(false);
                    wifi.SetEnforcedTrustedSsids(new[] { "home" });
                    wifi.CheckCurrentWifiConnectionSecurityAsync().Wait();

                    // With notifications off, joining a network that is not trusted starts nothing.
                    wifi.SetEnforcedTrustedSsids(null);
                    Wifi.SetAdapter(WifiStatus.Disconnected);
                    Wifi.SetAdapter(WifiStatus.Connected, OpenNetwork("Cafe", true));

                    // Connected, but none of the access points seen is: taken as insecure.
                    Wifi.SetAdapter(WifiStatus.Connected, OpenNetwork("Cafe", false));
                    wifi.CheckCurrentWifiConnectionSecurityAsync().Wait();
                    WaitForStarts(2);
                }
            });

            Assert.Equal(new[] { "-startReason:wifiConnected", "-startReason:wifiConnected" }, Starts);
        }

        [Fact]
        public void WifiSettingsSurviveARestartOfTheService()
        {
            RunningService.InNewDomain(serviceFolder, () =>
            {
                using (var service = new RunningService())
                {
                    var wifi = service.Get<IWifiSvc>();
                    wifi.EnableWifiNotifications(false);
                    wifi.EnableTrustedSsids(true);
                    wifi.SetTrustedSsids(new[] { "Home", "Office" });
                    wifi.SetEnforcedTrustedSsids(new[] { "Corp" });
                }
            });

            var afterRestart = (object[])RunningService.InNewDomain(serviceFolder, () =>
            {
                // With notifications off, the check at the start leaves an open network alone.
                Wifi.SetAdapter(WifiStatus.Connected, OpenNetwork("Cafe", true));
                using (var service = new RunningService())
                {
                    SpinWait.SpinUntil(() => File.Exists(DorlaTor.Service.Utils.GetUiExePath() + ".args"), TimeSpan.FromSeconds(3));
                    var wifi = service.Get<IWifiSvc>();
                    // The user's own names come back once the enforced ones are lifted.
                    wifi.SetEnforcedTrustedSsids(null);
                    AppDomain.CurrentDomain.SetData("result", new object[]
                    {
                        wifi.CheckWifiNotificationsEnabled(), wifi.CheckTrustedSsidsEnabled(), wifi.GetTrustedSsids()
                    });
                }
            });

            Assert.Equal(new object[] { false, true, new[] { "Home", "Office" } }, afterRestart);
            Assert.False(File.Exists(Path.Combine(serviceFolder, "DorlaTor.exe.args")));
        }

        private static AccessPoint OpenNetwork(string name, bool connected) => new AccessPoint
        {
            Name = name,
            IsConnected = connected,
            Network = new WlanAvailableNetwork { dot11DefaultAuthAlgorithm = Dot11AuthAlgorithm.IEEE80211_Open }
        };

        /// <summary>Waits in the service's domain until the client has noted so many starts.</summary>
        private static void WaitForStarts(int count)
        {
            var starts = DorlaTor.Service.Utils.GetUiExePath() + ".args";
            SpinWait.SpinUntil(() => File.Exists(starts) && File.ReadAllText(starts).Count(c => c == '\n') >= count,
                TimeSpan.FromSeconds(10));
        }
    }
}
