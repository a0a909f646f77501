using System.Collections.Generic;
using DorlaTor.Core.WebApiInterface;
using Xunit;

namespace DorlaTor.Tests.Core
{
    public class VpnConfigTests
    {
        static RasVPNConfig Config(params string[] destinations) => new RasVPNConfig
        {
            Name = "loc", Address = "vpn.test", VpnUsername = "u", Password = "p",
            Ikev2SplitTunnelingEnabled = true, Ikev2TunnelDestinations = destinations
        };

        [Fact]
        public void RasConfigsAreEqualOnlyWithTheSameFieldsAndDestinationOrder()
        {
            Assert.Equal(Config("a", "b"), Config("a", "b"));
            Assert.Equal(Config("a", "b").GetHashCode(), Config("b", "a").GetHashCode());
            Assert.NotEqual(Config("a", "b"), Config("b", "a"));
            var other = Config("a", "b");
            other.Address = "other.test";
            Assert.NotEqual(Config("a", "b"), other);
            Assert.NotEqual(Config(), Config(null));
        }
    }
}
