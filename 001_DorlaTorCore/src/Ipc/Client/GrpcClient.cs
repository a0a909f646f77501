/*
 * Wraps one shared gRPC channel to a local service so callers can make MagicOnion unary calls and
 * streaming hub calls with a one-line lambda. The Channel property builds the channel lazily on
 * the port reported by DorlaTorProcess. While SetDisconnected is in effect, it re-reads that port
 * on each access and rebuilds the channel only when the port has changed. The synchronous helpers
 * block on the result and, on an exception, return default and optionally log it, while the async
 * helpers let exceptions propagate. Hubs opened by ConnectHubAsync stay open and are recorded, so
 * ShutdownAsync can dispose them before it shuts the channel down.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Grpc.Core;
using Grpc.Net.Client;
using MagicOnion.Client;
using MessagePack;
using Microsoft.Extensions.Logging;
using NLog;
using NLog.Extensions.Logging;
using DorlaTor.Core.InterProcessCommunication;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Services;
using DorlaTor.Core.Win;
using System.Net.Http;
using DorlaTor.Core.Ipc.Model;
using System.Threading;

namespace DorlaTor.Core.Ipc.Client
{
    public static class GrpcClient
    {
        /// <summary>
        /// Shared logger handed to every hub connected through ConnectHubAsync.
        /// </summary>
        private static IMagicOnionClientLogger moLogger = new MagicOnionClientLogger();

        /// <summary>
        /// Disposers for hubs opened by ConnectHubAsync; the list itself serves as the lock object,
        /// and ShutdownAsync drains it.
        /// </summary>
        private static List<Func<Task>> asyncDisposersOfHubClients = new List<Func<Task>>();

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Toggled from outside through SetConnected and SetDisconnected; while false, each Channel
        /// access queries the service port again.
        /// </summary>
        private static bool _connected = false;

        private static int _tcpPort = 0;

        private static GrpcChannel _channel = null;

        /// <summary>
        /// Serializes channel creation so that concurrent callers do not build two channels.
        /// </summary>
        private static object _lock = new object();

        private static GrpcChannel Channel
        {
            get
            {
                lock (_lock)
                {
                    if (_channel == null || _connected == false)
                    {
                        bool tcpPortChanged = false;
                        // Example: on the first call the lookup returns 5000 while _tcpPort is
                        // still 0, so a channel to localhost:5000 is built; after SetConnected,
                        // the same channel is returned with no lookup.
                        if (_connected == false)
                        {
                            int tcpPort = DorlaTorProcess.GetServiceTcpPort();
                            tcpPortChanged = (tcpPort != _tcpPort);
                            _tcpPort = tcpPort;
                        }

                        if (_channel == null || tcpPortChanged)
                        {
                            Logger.Info($"Connecting to tcp://localhost:{_tcpPort}");
                            // Idle pooled connections are never dropped, and HTTP/2 keepalive
                            // pings every 30s with a 15s timeout watch the long-lived hub streams.
                            _channel = GrpcChannel.ForAddress($"http://localhost:{_tcpPort}", new GrpcChannelOptions
                            {
                                LoggerFactory = new NLogLoggerFactory(),
                                HttpHandler = new SocketsHttpHandler
                                {
                                    PooledConnectionIdleTimeout = Timeout.InfiniteTimeSpan,
                                    KeepAlivePingDelay = TimeSpan.FromSeconds(30),
                                    KeepAlivePingTimeout = TimeSpan.FromSeconds(15)
                                }
                            });
                        }
                    }
                }

                return _channel;
            }
        }

        public static void SetConnected()
        {
            _connected = true;
        }

        public static void SetDisconnected()
        {
            _connected = false;
        }

        /// <summary>
        /// Affects only the overloads that swallow exceptions: when true, they log the exception as
        /// a warning before giving up.
        /// </summary>
        public static bool LogExceptions { get; set; }

        /// <summary>
        /// Blocking unary call that builds a client with an optional deadline, runs the lambda and
        /// waits. Any failure, including a passed deadline, yields default(TResult), e.g. false for
        /// bool or null for string, so a caller cannot tell a failure from a genuine default
        /// answer.
        /// </summary>
        public static TResult Invoke<TClient, TResult>(Func<TClient, UnaryResult<TResult>> rpcCall,
            TimeSpan? timeout = null) where TClient : IService<TClient>
        {
            try
            {
                TClient client = CreateClient<TClient>(timeout);
                UnaryResult<TResult> res = rpcCall(client);
                return res.GetAwaiter().GetResult();
            }
            catch (Exception exc)
            {
                if (LogExceptions)
                {
                    Logger.Warn(exc);
                }
                return default;
            }
        }

        /// <summary>
        /// Blocks until the call finishes and hands a successful result to onSuccess; this overload
        /// applies no deadline.
        /// </summary>
        public static void Invoke<TClient, TResult>(Func<TClient, UnaryResult<TResult>> rpcCall,
            Action<TResult> onSuccess)  where TClient : IService<TClient>

        {
            try
            {
                // The continuation runs whether or not the call faulted, so a failed RPC simply
                // skips onSuccess and completes normally; the catch sees only errors from building
                // the client or thrown by onSuccess itself.
                InvokeAsync(rpcCall).ResponseAsync.ContinueWith(t =>
                {
                    if (t.Exception == null && t.IsCompletedSuccessfully)
                    {
                        onSuccess(t.Result);
                    }
                }).GetAwaiter().GetResult();
            }
            catch (Exception exc)
            {
                if (LogExceptions)
                {
                    Logger.Warn(exc);
                }
            }
        }

        /// <summary>
        /// Non-blocking: returns the pending call, and errors from the call surface when the caller
        /// awaits ResponseAsync.
        /// </summary>
        public static UnaryResult<TResult> InvokeAsync<TClient, TResult>(Func<TClient, UnaryResult<TResult>> rpcCall)  where TClient : IService<TClient>
        {
            var client = CreateClient<TClient>();
            var result = rpcCall(client);
            // Reading t.Exception in a fault-only continuation marks the fault as observed, so an
            // unawaited failure does not raise UnobservedTaskException.
            result.ResponseAsync.ContinueWith(t => t.Exception != null, TaskContinuationOptions.OnlyOnFaulted);
            return result;
        }

        /// <summary>
        /// Opens a hub for a single operation and always closes it, even when rpcCall throws,
        /// waiting for both disposal and disconnect.
        /// </summary>
        public static async Task InvokeHubAsync<TStreamingHub, TReceiver>(
            TReceiver receiver,
            Func<TStreamingHub, Task> rpcCall) where TStreamingHub : IStreamingHub<TStreamingHub, TReceiver>
        {
            var hub = await StreamingHubClient.ConnectAsync<TStreamingHub, TReceiver>(Channel, receiver);
            try
            {
                await rpcCall(hub);
            }
            finally
            {
                await Task.WhenAll(hub.DisposeAsync(), hub.WaitForDisconnect());
            }
        }

        /// <summary>
        /// Returns rpcCall's result once the hub has been disposed and has disconnected; exceptions
        /// propagate to the caller.
        /// </summary>
        public static async Task<TResult> InvokeHubAsync<TStreamingHub, TReceiver, TResult>(
            TReceiver receiver,
            Func<TStreamingHub, Task<TResult>> rpcCall) where TStreamingHub : IStreamingHub<TStreamingHub, TReceiver>
        {
            var hub = await StreamingHubClient.ConnectAsync<TStreamingHub, TReceiver>(Channel, receiver);
            var result = await rpcCall(hub);
            await Task.WhenAll(hub.DisposeAsync(), hub.WaitForDisconnect());
            return result;
        }

        /// <summary>
        /// Blocking variant that returns default(TResult) on any failure.
        /// </summary>
        public static TResult InvokeHub<TStreamingHub, TReceiver, TResult>(
            TReceiver receiver,
            Func<TStreamingHub, Task<TResult>> rpcCall) where TStreamingHub : IStreamingHub<TStreamingHub, TReceiver>
        {
            try
            {
                // Stays default if connecting throws, which lets the finally block skip disposal.
                TStreamingHub hub = default;
                try
                {
                    hub = StreamingHubClient.ConnectAsync<TStreamingHub, TReceiver>(Channel, receiver).GetAwaiter().GetResult();
                    return rpcCall(hub).GetAwaiter().GetResult();
                }
                finally
                {
                    if (hub != null)
                    {
                        Task.WaitAll(hub.DisposeAsync(), hub.WaitForDisconnect());
                    }
                }
            }
            catch (Exception exc)
            {
                if (LogExceptions)
                {
                    Logger.Warn(exc);
                }
                return default;
            }
        }

        /// <summary>
        /// Blocking wrapper; the returned hub stays connected until the caller disposes it or
        /// ShutdownAsync runs.
        /// </summary>
        public static TConnectionSvc ConnectHub<TConnectionSvc, TCallback>(TCallback callback)
            where TConnectionSvc : IStreamingHub<TConnectionSvc, TCallback>
            => ConnectHubAsync<TConnectionSvc, TCallback>(callback).GetAwaiter().GetResult();

        public static async Task<TConnectionSvc> ConnectHubAsync<TConnectionSvc, TCallback>(TCallback callback)
            where TConnectionSvc : IStreamingHub<TConnectionSvc, TCallback>
        {
            // Callbacks and hubs typed as interfaces are wrapped in logging proxies, and the
            // disposer below captures the wrapped hub.
            if (typeof(TCallback).IsInterface)
            {
                callback = LoggingProxy.CreateProxy(callback);
            }

            TConnectionSvc hubClient = await StreamingHubClient.ConnectAsync<TConnectionSvc, TCallback>(Channel, callback, logger: moLogger);
            
            if (typeof(TConnectionSvc).IsInterface)
            {
                hubClient = LoggingProxy.CreateProxy(hubClient);
            }

            lock (asyncDisposersOfHubClients)
            {
                // Registered so ShutdownAsync can close this hub; entries leave the list only when
                // ShutdownAsync clears it.
                asyncDisposersOfHubClients.Add(() => Task.WhenAll(hubClient.DisposeAsync(), hubClient.WaitForDisconnect()));
            }

            return hubClient;
        }

        public static Task ShutdownAsync()
        {
            Func<Task>[] hubClientDisposers;

            lock (asyncDisposersOfHubClients)
            {
                // Channel.ShutdownAsync would throw exception if multiple streaming hub clients were not disposed yet,
                // so we have to dispose all streaming clients first.
                hubClientDisposers = asyncDisposersOfHubClients.ToArray();
                // Snapshot and clear under the lock, then dispose outside it, so the slow awaits
                // run without holding the lock.
                asyncDisposersOfHubClients.Clear();
            }

            return Task.Run(async () =>
            {
                // Disposers run one at a time, and the channel is shut down only after all of them
                // have completed.
                foreach (Func<Task> asyncDisposer in hubClientDisposers)
                {
                    await asyncDisposer();
                }
                await Channel.ShutdownAsync();
            });
        }

        /// <summary>
        /// The deadline is absolute and fixed when the client is built: with a 5s timeout created
        /// at time T, every call made through this client expires at T+5s.
        /// </summary>
        private static TClient CreateClient<TClient>(TimeSpan? timeout = null) where TClient : IService<TClient>
        {
            TClient client = MagicOnionClient.Create<TClient>(Channel);
            if (timeout.HasValue)
            {
                client = client.WithDeadline(DateTime.UtcNow.Add(timeout.Value));
            }

            // Wrapping happens after WithDeadline, so the proxy forwards to the client that
            // carries the deadline.
            if (typeof(TClient).IsInterface)
            {
                client = LoggingProxy.CreateProxy(client);
            }

            return client;
        }

        /// <summary>
        /// Non-blocking check: a completed WaitForDisconnect task means the hub's connection has
        /// ended.
        /// </summary>
        public static bool IsDisconnected<TSelf, TReceiver>(this IStreamingHub<TSelf, TReceiver> hub) => hub.WaitForDisconnect().IsCompleted;
    }
}
