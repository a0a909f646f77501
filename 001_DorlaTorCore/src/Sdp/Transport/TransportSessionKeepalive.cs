/*
 * Sends periodic keep-alive messages on one TransportSession and raises a timeout on it when a
 * whole batch of probes goes unanswered. StartKeepAliveLoop runs the loop on the thread pool.
 * ProbeReceived bumps the received count that the loop checks. Stop cancels the shared token
 * source, which ends the loop and aborts sends from TrySendKeepAliveAsync.
 * DelayUntilAtLeastOneProbeGetsSent lets callers wait for the loop's next send.
 */
using NLog;
using DorlaTor.Core.Extensions;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DorlaTor.Core.Sdp.Transport
{
    public class TransportSessionKeepalive
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Created once and reused for every probe of every instance.
        /// </summary>
        private static readonly Message KeepAliveMessage;
        private const int KEEPALIVE_PROBES = 5;
        private const int KEEPALIVE_WINDOW = 75;

        private int _keepAliveProbes = KEEPALIVE_PROBES;
        private int _keepAliveWindow = KEEPALIVE_WINDOW;
        private int _probesSent = 0;
        private int _probesReceived = 0;
        private CancellationTokenSource _keepAliveLoopCts = new CancellationTokenSource();
        private TransportSession _transportSession;
        /// <summary>
        /// The window is split evenly across the probes in whole seconds (integer division), with a
        /// 1 s floor. The defaults 75/5 give 15000 ms, 75/7 gives 10000 ms, and 3/5 gives 0, which
        /// becomes 1000 ms.
        /// </summary>
        public int KeepAliveIntervalMs => Math.Max(_keepAliveWindow / _keepAliveProbes * 1000, 1000);

        static TransportSessionKeepalive()
        {
            KeepAliveMessage = new Message(SdpCode.Cmd_KeepAlive, new byte[0], 16777216);
        }

        public TransportSessionKeepalive(TransportSession transportSession)
        {
            _transportSession = transportSession;
        }
        public void SetKeepAliveSettings(int keepAliveProbes, int keepAliveWindow)
        {
            // Zero or negative values fall back to the defaults.
            if (keepAliveProbes <= 0)
                keepAliveProbes = KEEPALIVE_PROBES;
            if (keepAliveWindow <= 0)
                keepAliveWindow = KEEPALIVE_WINDOW;

            // Restart the probe count when the settings change.
            if ((_keepAliveWindow != keepAliveWindow) || (_keepAliveProbes != keepAliveProbes))
            {
                // _probesReceived is left alone, so replies already counted still apply to the new
                // batch.
                Interlocked.Exchange(ref _probesSent, 0);
            }
            _keepAliveProbes = keepAliveProbes;
            _keepAliveWindow = keepAliveWindow;
        }
        

        internal async Task<bool> DelayUntilAtLeastOneProbeGetsSent(CancellationToken ct)
        {
            try
            {
                // The barriers make each read fetch the value of _probesSent that the loop thread
                // last wrote, not a stale one.
                Thread.MemoryBarrier();
                var sent = _probesSent;
                Thread.MemoryBarrier();
                while (!_transportSession.Disposed)
                {
                    Thread.MemoryBarrier();
                    var nowSent = _probesSent;
                    Thread.MemoryBarrier();
                    // Only a change to a nonzero count is treated as a send, so the loop's reset
                    // to 0 after a batch is ignored and polling continues.
                    if (nowSent != sent && nowSent > 0)
                    {
                        return true;
                    }

                    // Polls twice per interval. A disposed session, cancellation or a disposed
                    // token source ends the wait with false.
                    await Task.Delay(KeepAliveIntervalMs/2, ct);
                }
                return false;
            }
            catch (Exception ex) when ((ex is OperationCanceledException) || (ex is ObjectDisposedException))
            {
                return false;
            }
        }

        internal Task StartKeepAliveLoop()
        {
            return Task.Run(KeepAliveLoop, _keepAliveLoopCts.Token);
        }

        internal void Stop()
        {
            _keepAliveLoopCts.Cancel();
        }

        internal void ProbeReceived()
        {
            Interlocked.Increment(ref _probesReceived);
        }


        public async Task<bool> TrySendKeepAliveAsync(CancellationToken ct=default)
        {
            // Either the caller's token or Stop aborts the send. A probe sent here is not added to
            // _probesSent, so it does not advance the batch.
            using var cancellation = LinkedCancellation.Create(ct, _keepAliveLoopCts);
            try
            {
                await _transportSession.SendAsync(KeepAliveMessage, cancellation);
                return true;
            }
            catch
            {
                return false;
            }
        }


        private async void KeepAliveLoop()
        {
            // Both counters start at zero, so a restarted loop begins a fresh batch.
            _probesReceived = 0;
            Interlocked.Exchange(ref _probesSent, 0);
            var cancel = _keepAliveLoopCts.Token;
            try
            {
                await Task.Delay(10000/*give sdp server a chance to reply to pending ctaps requests first*/, cancel);
            }
            catch (Exception exception) when (exception is ObjectDisposedException || exception is OperationCanceledException)
            {
                return;
            }
            _transportSession.Log($"SDP keep alives started.");
            while(true)
            {
                try
                {
                    await Task.Delay(KeepAliveIntervalMs, cancel);
                    // While the session isn't ready nothing is sent and the count stays put, so
                    // the batch takes longer to fill.
                    if (_transportSession.ReadyToSend)
                    {
                        await _transportSession.SendAsync(KeepAliveMessage,  _keepAliveLoopCts.Token);
                        // Counted only after SendAsync completes, so a failed send is not a probe.
                        Interlocked.Increment(ref _probesSent);
                    }
                }
                catch (Exception exception) when (exception is ObjectDisposedException || exception is OperationCanceledException) //disposed when cancelled
                {
                    _transportSession.Log("SDP keep alives stopped.");
                    break;
                }
                catch (Exception exception)
                {
                    // Other send errors are logged only when keep-alive tracing is on, and the
                    // loop carries on.
                    if (Troubleshooting.TraceKeepAlives())
                        _transportSession.Log(exception, "Failed to send keep alive. ");
                }

                if (Troubleshooting.SimulateSdpKeepeAliveTimedOut())
                {
                    _transportSession.RaiseSocketExceptionSafe(new TimeoutException("Timed-out waiting for Sdp Keep-Alive"));
                }

                // With the defaults, five probes go out 15 s apart, and if no reply arrives among
                // them the timeout is raised about 75 s into the batch. Either way, both counters
                // then reset.
                if  (_probesSent >= _keepAliveProbes)
                {
                    if (_probesReceived == 0)
                    {
                        _transportSession.RaiseSocketExceptionSafe(new TimeoutException("Timed-out waiting for Sdp Keep-Alive"));
                    }
                    Interlocked.Exchange(ref _probesReceived, 0);
                    Interlocked.Exchange(ref _probesSent, 0);
                }

                // Runs on every pass, whether or not a probe went out.
                _transportSession.CheckServiceOpen();
            }
        }
    }
}
