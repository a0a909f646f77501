extern alias client;

using System.IO;
using client::DorlaTor;
using DorlaTor.Core;
using Microsoft.Win32;
using Xunit;

namespace DorlaTor.Tests.Client
{
    public class StartWithWindowsTests
    {
        private const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";

        [Fact]
        public void StartWithWindowsIsTheRunKeyValueThatStartsTheAppAtBootAndIsReadBackByAReloadedProfile()
        {
            var file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            var hadRunKey = Registry.CurrentUser.OpenSubKey(RunKey) != null;
            try
            {
                var settings = new Settings(file);
                settings.GetAppProfile().AutoStart = true;
                settings.Save();

                using (var key = Registry.CurrentUser.OpenSubKey(RunKey))
                    Assert.Equal($"\"{DorlaTorProcess.UiExePath}\" -startReason:autoLaunchOnBoot", key.GetValue(DorlaTorProcess.UiExeName));
                Assert.True(new Settings(file).GetAppProfile().AutoStart);

                settings.GetAppProfile().AutoStart = false;
                Assert.False(new Settings(file).GetAppProfile().AutoStart);
            }
            finally
            {
                File.Delete(file);
                if (!hadRunKey)
                    Registry.CurrentUser.DeleteSubKeyTree(RunKey, false);
            }
        }
    }
}
