using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using DorlaTor.Core.Vpn;
using DorlaTor.Core.WebApiInterface;
using Xunit;
using OpenVPNConnection = DorlaTor.Service.Vpn.OpenVPN.OpenVPNConnection;

namespace DorlaTor.Tests.Service
{
    /// <summary>
    /// The rules of an OpenVPN connection's management client, on lines recorded from openvpn 2.6:
    /// a listener on the connection's management port plays openvpn's side.
    /// </summary>
    public class OpenVPNManagmentTests : IDisposable
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
        private readonly OpenVPNConnection conn;
        private readonly object management;
        private readonly TcpListener listener;
        private readonly BlockingCollection<VPNConnectionState> states = new BlockingCollection<VPNConnectionState>();
        private readonly BlockingCollection<IPAddress> ips = new BlockingCollection<IPAddress>();
        private readonly BlockingCollection<ConnectionErrorType> errors = new BlockingCollection<ConnectionErrorType>();
        private StreamReader fromClient;
        private StreamWriter toClient;

        public OpenVPNManagmentTests()
        {
            conn = new OpenVPNConnection(new OpenVPNConfig
            {
                Name = "Management", VpnUsername = "us\"er", Password = @"pa\ss", OpenVpnLogPath = Path.GetTempPath()
            }, null);
            conn.StateChanged = args => states.Add(args.NewState);
            conn.IpAssigned = ip => ips.Add(ip);
            conn.ConnectionError = args => errors.Add(args.ErrorType);
            management = typeof(OpenVPNConnection).GetField("_managmentInterface", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(conn);
            listener = new TcpListener(IPAddress.Loopback, conn.Port);
            listener.Start();
        }

        public void Dispose()
        {
            conn.Dispose();
            listener.Stop();
        }

        [Fact]
        public void ReleasesTheHoldAnswersPasswordPromptsQuotedAndEndsTheProcessWithSigterm()
        {
            Connect();
            Send(">INFO:OpenVPN Management Interface Version 5 -- type 'help' for more info", ">HOLD:Waiting for hold release:0");
            Assert.Equal("hold release", Receive());

            Send("SUCCESS: hold release succeeded", ">PASSWORD:Need 'Auth' username/password");
            Assert.Equal("username \"Auth\" \"us\\\"er\"", Receive());
            Assert.Equal("password \"Auth\" \"pa\\\\ss\"", Receive());
            Send("SUCCESS: 'Auth' username entered, but not yet verified", ">PASSWORD:Need 'Private Key' password");
            Assert.Equal("password \"Private Key\" \"pa\\\\ss\"", Receive());

            // A plain "quit" would end only the session, and openvpn (--management-signal) would
            // restart instead of exiting.
            Call("sendQuit");
            Assert.Equal("signal SIGTERM", Receive());
        }

        [Fact]
        public void StateLinesMoveOnlyToConnectedOrReconnectingReportEachNewIpOnceAndStopMovingOnceStopping()
        {
            Connect();
            conn.State.ChangeState(VPNConnectionState.Initializing);
            Assert.Equal(VPNConnectionState.Initializing, Take(states));

            Send(">STATE:1797195119,WAIT,,,,,,", ">STATE:1797195119,AUTH,,,,,,", ">STATE:1797195119,ASSIGN_IP,,198.18.77.2,,,,");
            Assert.Equal(IPAddress.Parse("198.18.77.2"), Take(ips));
            Assert.Equal(0, states.Count);
            Send(">STATE:1797195119,CONNECTED,SUCCESS,198.18.77.2,127.0.0.1,21194,,");
            Assert.Equal(VPNConnectionState.Connected, Take(states));
            Assert.Equal(0, ips.Count);

            Send(">STATE:1797195150,RECONNECTING,ping-restart,,,,,", ">STATE:1797195151,WAIT,,,,,,",
                ">STATE:1797195151,ASSIGN_IP,,198.18.77.3,,,,", ">STATE:1797195151,CONNECTED,SUCCESS,198.18.77.3,127.0.0.1,21194,,");
            Assert.Equal(VPNConnectionState.Reconnecting, Take(states));
            Assert.Equal(IPAddress.Parse("198.18.77.3"), Take(ips));
            Assert.Equal(VPNConnectionState.Connected, Take(states));

            conn.State.ChangeState(VPNConnectionState.Stopping);
            Assert.Equal(VPNConnectionState.Stopping, Take(states));
            Send(">STATE:1797195160,RECONNECTING,ping-restart,,,,,", ">STATE:1797195161,CONNECTED,SUCCESS,198.18.77.3,127.0.0.1,21194,,",
                ">HOLD:Waiting for hold release:0");
            // The lines before the hold have been handled.
            Assert.Equal("hold release", Receive());
            Assert.Equal(VPNConnectionState.Stopping, conn.State.ConnectionState);
            Assert.Equal(0, states.Count);
        }

        [Fact]
        public void FailedVerificationIsAnAuthErrorAndFatalAnUnknownError()
        {
            Connect();
            conn.State.ChangeState(VPNConnectionState.Initializing);
            Assert.Equal(VPNConnectionState.Initializing, Take(states));
            Send(">PASSWORD:Verification Failed: 'Auth'");
            Assert.Equal(ConnectionErrorType.Auth, Take(errors));
            Assert.Equal(VPNConnectionState.Error, Take(states));
            // No openvpn process runs here to be told to end; the session is closed.
            Assert.Null(Receive());

            conn.State.ChangeState(VPNConnectionState.Stopped);
            conn.State.ChangeState(VPNConnectionState.Initializing);
            Assert.Equal(new[] { VPNConnectionState.Stopped, VPNConnectionState.Initializing }, new[] { Take(states), Take(states) });
            Connect();
            Send(">FATAL:Cannot open TUN/TAP dev /dev/net/tun: No such file or directory (errno=2)");
            Assert.Equal(ConnectionErrorType.Unknown, Take(errors));
            Assert.Equal(VPNConnectionState.Error, Take(states));
        }

        /// <summary>
        /// The connection's management client connects, as it does once openvpn has started.
        /// </summary>
        private void Connect()
        {
            Call("connect");
            var stream = listener.AcceptTcpClient().GetStream();
            stream.ReadTimeout = (int) Timeout.TotalMilliseconds;
            fromClient = new StreamReader(stream);
            toClient = new StreamWriter(stream) { NewLine = "\n", AutoFlush = true };
            Assert.Equal("state on", Receive());
        }

        private void Call(string method) => management.GetType().GetMethod(method).Invoke(management, null);

        private void Send(params string[] lines)
        {
            foreach (var line in lines)
            {
                toClient.WriteLine(line);
            }
        }

        private string Receive() => fromClient.ReadLine();

        private static T Take<T>(BlockingCollection<T> items)
        {
            Assert.True(items.TryTake(out var item, Timeout), "nothing reported");
            return item;
        }
    }
}
