using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using DorlaTor.Service.NetworkFiltering;
using nfapinet;
using Xunit;

namespace DorlaTor.Tests.Service
{
    /// <summary>
    /// The rules Netfilter applies, judged connection by connection by NetfilterRules in the
    /// driver's event handler; rules are removed by copies (NfRuleAllPropsComparer).
    /// </summary>
    [Collection("Service")]
    public class NetfilterRulesTests : IDisposable
    {
        internal static readonly uint Pid = (uint)Process.GetCurrentProcess().Id;

        public NetfilterRulesTests() => Assert.True(Netfilter.Init());

        public void Dispose()
        {
            Netfilter.RemoveAllNetworkFilteringRules();
            Netfilter.UnInit();
        }

        private static IPEndPoint Local(IPAddress remote, string v4 = "192.168.1.20") =>
            new IPEndPoint(IPAddress.Parse(remote.AddressFamily == AddressFamily.InterNetwork ? v4 : "fd00::20"), 50000);

        internal static bool Tcp(string remote, int port = 80, uint pid = 0)
        {
            var address = IPAddress.Parse(remote);
            return NFAPI.TcpConnect(Local(address), new IPEndPoint(address, port), pid == 0 ? Pid : pid);
        }

        internal static bool Udp(string remote, int port = 80, string local = "192.168.1.20")
        {
            var address = IPAddress.Parse(remote);
            return NFAPI.UdpSend(Local(address, local), new IPEndPoint(address, port), Pid);
        }

        [Fact]
        public void TheFirstMatchingRuleDecidesAndPortsCompareInNetworkOrder()
        {
            Netfilter.ApplyRules(new List<NfRule> { Netfilter.NewBlockRemoteRule(null) });
            Netfilter.ApplyRules(new List<NfRule> { Netfilter.NewAllowRemoteRule(IPAddress.Parse("203.0.113.5"), 443) }, true);

            Assert.True(Tcp("203.0.113.5", 443));
            Assert.True(Udp("203.0.113.5", 443));
            Assert.False(Tcp("203.0.113.5", 80));
            // 443 with its bytes swapped.
            Assert.False(Tcp("203.0.113.5", 47873));
            Assert.False(Udp("203.0.113.5", 47873));
            Assert.False(Tcp("203.0.113.6", 443));
        }

        [Fact]
        public void RulesMatchOnlyTheirProtocolAddressFamilyAndLocalAddress()
        {
            Netfilter.ApplyRules(new List<NfRule>
            {
                Netfilter.NewAllowLocalRule(IPAddress.Parse("10.8.0.2")),
                new NfRule { Action = NfRuleAction.Block, Protocol = NfProtocol.Udp },
                new NfRule { Action = NfRuleAction.Block, Protocol = NfProtocol.Tcp, AddressFamily = NfAddressFamily.InterNetworkV6 },
            });

            Assert.True(Tcp("203.0.113.5"));
            Assert.False(Tcp("2001:db8::5"));
            Assert.False(Udp("203.0.113.5"));
            Assert.True(Udp("203.0.113.5", local: "10.8.0.2"));
        }

        [Fact]
        public void SubnetRulesMatchThePrivateRangesUpToTheirEdges()
        {
            Netfilter.ApplyRules(new List<NfRule>
            {
                new NfRule { Action = NfRuleAction.Allow, RemoteIpSubnets = IpNetwork.PrivateIPv4Range.Concat(IpNetwork.PrivateIPv6Range).ToArray() },
                Netfilter.NewBlockRemoteRule(null),
            });

            Assert.True(Tcp("10.255.255.255"));
            Assert.True(Tcp("172.31.255.255"));
            Assert.True(Tcp("192.168.0.1"));
            Assert.False(Tcp("172.32.0.1"));
            Assert.False(Tcp("192.169.0.1"));
            Assert.True(Tcp("fd12::1"));
            Assert.True(Tcp("febf::1"));
            Assert.True(Tcp("ff02::1"));
            Assert.False(Tcp("fe00::1"));
            Assert.False(Tcp("fec0::1"));
            Assert.False(Tcp("2001:db8::5"));
        }

        [Fact]
        public void ExePathRulesMatchTheConnectingProcessIgnoringCase()
        {
            var exePath = Process.GetCurrentProcess().MainModule.FileName;
            var blockAll = Netfilter.NewBlockRemoteRule(null);
            Netfilter.ApplyRules(new List<NfRule> { new NfRule { Action = NfRuleAction.Allow, ExePath = exePath.ToUpperInvariant() }, blockAll });
            Assert.True(Tcp("203.0.113.5"));

            Netfilter.RemoveAllNetworkFilteringRules();
            Netfilter.ApplyRules(new List<NfRule> { new NfRule { Action = NfRuleAction.Allow, ExePath = exePath + ".other" }, blockAll });
            Assert.False(Tcp("203.0.113.5"));
        }

        [Fact]
        public void RulesAreRemovedOnlyByCopiesEqualInEveryProperty()
        {
            NfRule Rule(string group, byte cidr) => new NfRule
            {
                Action = NfRuleAction.Block,
                RemoteIpAddress = IPAddress.Parse("203.0.113.5").GetAddressBytes(),
                RemoteIpSubnets = new[] { new IpNetwork(IPAddress.Parse("203.0.113.0"), cidr) },
                RulesGroup = group,
            };
            Netfilter.ApplyRules(new List<NfRule> { Rule("a", 24) });

            Netfilter.RemoveNetworkFilteringRules(new List<NfRule> { Rule("b", 24), Rule("a", 25) });
            Assert.False(Tcp("203.0.113.5"));

            Netfilter.RemoveNetworkFilteringRules(new List<NfRule> { Rule("a", 24) });
            Assert.True(Tcp("203.0.113.5"));
            // With its last rule gone, the driver no longer sends traffic to the handler.
            Assert.Empty(NFAPI.Rules);
        }
    }
}
