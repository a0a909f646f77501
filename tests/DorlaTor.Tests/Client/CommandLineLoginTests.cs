extern alias client;

using client::DorlaTor;
using Xunit;

namespace DorlaTor.Tests.Client
{
    public class CommandLineLoginTests
    {
        [Fact]
        public void LoginArgumentCarriesUserAndPasswordWithColonsAndPadding()
        {
            var arg = new CommandLineLogin("user@mail.test", "pa:ss").ToCmdArg();
            Assert.Contains("%3D", arg);

            var login = CommandLineLogin.CreateFromCmdArgs(new[] { "-startReason:wifiConnected", arg.ToUpperInvariant().Substring(0, 2) + arg.Substring(2) });

            Assert.Equal("user@mail.test", login.Username);
            Assert.Equal("pa:ss", login.Password);
        }

        [Fact]
        public void NoLoginWithoutTheArgumentOrWithoutAColon()
        {
            Assert.Null(CommandLineLogin.CreateFromCmdArgs(new[] { "/exit" }));
            Assert.Null(CommandLineLogin.CreateFromCmdArgs(new[] { "/l" + System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("nocolon")) }));
        }
    }
}
