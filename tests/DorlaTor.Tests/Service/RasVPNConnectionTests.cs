using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using DorlaTor.Core.Vpn;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Service.RasApi;
using L2TPConnection = DorlaTor.Service.Vpn.RasVPN.L2TPConnection;
using Xunit;

namespace DorlaTor.Tests.Service
{
    /// <summary>
    /// The state rules of State and the reconnect rule of RasVPNConnection, on L2TP connections
    /// dialed through the RAS stand-in (server given by address, so nothing is resolved).
    /// </summary>
    public class RasVPNConnectionTests : IDisposable
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);
        private readonly ConnectionWatcher watcher = new ConnectionWatcher { EnableEvents = true };
        private readonly BlockingCollection<(VPNConnectionState State, Stopwatch Since)> states =
            new BlockingCollection<(VPNConnectionState, Stopwatch)>();
        private L2TPConnection conn;

        private L2TPConnection Connection(string name)
        {
            conn = new L2TPConnection(new RasVPNConfig { Name = name, Address = "127.0.6.19", VpnUsername = "u", Password = "p" }, watcher);
            conn.StateChanged = args => states.Add((args.NewState, Stopwatch.StartNew()));
            return conn;
        }

        private (VPNConnectionState State, Stopwatch Since) Next()
        {
            Assert.True(states.TryTake(out var next, Timeout), "no state change");
            return next;
        }

        private VpnConnection Session(string name) =>
            VpnConnection.GetActiveConnections().SingleOrDefault(c => c.EntryName == name);

        public void Dispose()
        {
            conn?.Disconnect();
            conn?.Dispose();
            watcher.Dispose();
        }

        [Fact]
        public void ErrorIsEnteredOnlyFromStoppedOrError()
        {
            var state = Connection("State rules").State;
            foreach (VPNConnectionState from in Enum.GetValues(typeof(VPNConnectionState)))
            {
                state.ConnectionState = from;
                Assert.Equal(from, state.ChangeState(VPNConnectionState.Error));
                var entered = from == VPNConnectionState.Stopped || from == VPNConnectionState.Error;
                Assert.Equal(entered ? VPNConnectionState.Error : from, state.ConnectionState);
                Assert.Equal(entered, states.TryTake(out _));
            }
        }

        [Fact]
        public void ChangeStateReportsEachMoveEvenToTheSameStateAndReturnsThePreviousState()
        {
            var state = Connection("State moves").State;
            state.ConnectionState = VPNConnectionState.Connected;
            Assert.Empty(states);
            Assert.Equal(VPNConnectionState.Connected, state.ChangeState(VPNConnectionState.Connected));
            Assert.Equal(VPNConnectionState.Connected, state.ChangeState(VPNConnectionState.Stopping));
            Assert.Equal(new[] { VPNConnectionState.Connected, VPNConnectionState.Stopping }, states.Select(s => s.State).ToArray());
        }

        [Fact]
        public void BeginReconnectsRedialsAfterReconnectDelay()
        {
            var c = Connection("Reconnect resume");
            c.ReconnectDelay = TimeSpan.FromSeconds(2);
            c.Connect();
            Assert.Equal(VPNConnectionState.Initializing, Next().State);
            Assert.Equal(VPNConnectionState.Connected, Next().State);
            var session = Session(c.Name);

            // As on suspend: the connection is disconnected, then resumed.
            c.Disconnect();
            Assert.Equal(VPNConnectionState.Stopping, Next().State);
            Assert.Equal(VPNConnectionState.Stopped, Next().State);
            Assert.Null(Session(c.Name));

            c.BeginReconnects();
            var reconnecting = Next();
            Assert.Equal(VPNConnectionState.Reconnecting, reconnecting.State);
            Assert.Equal(VPNConnectionState.Connected, Next().State);
            Assert.True(reconnecting.Since.Elapsed >= c.ReconnectDelay);
            Assert.NotNull(Session(c.Name));
            Assert.NotSame(session, Session(c.Name));
        }

        [Fact]
        public void DisconnectDuringTheReconnectDelayStopsReconnecting()
        {
            var c = Connection("Reconnect drop");
            c.ReconnectDelay = TimeSpan.FromSeconds(30);
            c.Connect();
            Assert.Equal(VPNConnectionState.Initializing, Next().State);
            Assert.Equal(VPNConnectionState.Connected, Next().State);

            // The session drops (hung up outside the connection): the watcher reports it.
            Session(c.Name).HangUp();
            Assert.Equal(VPNConnectionState.Reconnecting, Next().State);
            // The reconnect thread rebuilds the entry first, then waits out the delay.
            Thread.Sleep(TimeSpan.FromSeconds(2));

            var disconnected = Stopwatch.StartNew();
            c.Disconnect();
            Assert.Equal(VPNConnectionState.Stopping, Next().State);
            Assert.Equal(VPNConnectionState.Stopped, Next().State);
            Assert.True(disconnected.Elapsed < c.ReconnectDelay);
            Assert.Null(Session(c.Name));
            Assert.False(states.TryTake(out _, TimeSpan.FromSeconds(1)));
        }
    }
}
