/*
 * Resolves a host name to IPv4 addresses through DnsClient, picking servers from the caller's
 * list, the system adapters and a public resolver set. ResolveAsync validates the name and asks
 * BuildServerList for a deduplicated server list. It then either sends one query per server in
 * parallel and keeps the first successful answer, or, when broadcast is off or there is a single
 * server, sends one query that carries all servers. Both paths share one cached LookupClient with
 * per-query options, request only A records and reduce the answer through ExtractAddresses.
 * Failures after validation come back as an empty list, and Resolve is a blocking wrapper over the
 * same path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using DnsClient;
using NLog;
using DorlaTor.Core;

namespace DorlaTor.Core.Misc.Dns
{
    public static class CustomDnsClient
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Public so callers can pass it explicitly; it is the default for both the sequential
        /// query timeout and the overall broadcast deadline.
        /// </summary>
        public const int DEFAULT_QUERY_TIMEOUT_MS = 10 * 1000;
        /// <summary>
        /// Per-server limits in broadcast mode: each parallel query gets 2.5 s and no retry, while
        /// the overall deadline comes from the caller's timeout.
        /// </summary>
        private const int DEFAULT_BROADCAST_TIMEOUT_MS = 2500;
        private const int DEFAULT_RETRIES = 1;
        private const int BROADCAST_RETRIES = 0;

        // Single long-lived client shared by all queries.
        private static readonly LookupClient _client = new LookupClient(new LookupClientOptions
        {
            UseCache = true,
            Timeout = TimeSpan.FromMilliseconds(DEFAULT_QUERY_TIMEOUT_MS),
            Retries = DEFAULT_RETRIES,
        });

        // Static wrapper for when a quick IP address translation needs to be done and
        // the asynchronous model/waiting for the response from the DNS server
        // is not used
        public static List<IPAddress> Resolve(
            string hostName,
            IEnumerable<IPAddress> servers = null,
            int queryTimeoutMs = DEFAULT_QUERY_TIMEOUT_MS,
            bool includeDefaultServers = false,
            bool broadcast = true,
            bool useCache = true,
            bool shouldUsePublicServers = true)
        {
            // Blocks the calling thread until ResolveAsync completes, with no way to cancel, and
            // keeps its empty-list-on-failure behavior.
            return ResolveAsync(hostName,
                    servers,
                    queryTimeoutMs,
                    includeDefaultServers,
                    broadcast,
                    useCache,
                    shouldUsePublicServers,
                    CancellationToken.None)
                .ConfigureAwait(continueOnCapturedContext: false)
                .GetAwaiter()
                .GetResult();
        }

        // Resolves hostName using the server list built from the specified parameters
        public static async Task<List<IPAddress>> ResolveAsync(
            string hostName,
            IEnumerable<IPAddress> servers = null,
            int queryTimeoutMs = DEFAULT_QUERY_TIMEOUT_MS,
            bool includeDefaultServers = false,
            bool broadcast = true,
            bool useCache = true,
            bool shouldUsePublicServers = true,
            CancellationToken ct = default(CancellationToken))
        {
            // Checked outside the try, so a blank name is the one case that throws instead of
            // returning an empty list.
            if (string.IsNullOrWhiteSpace(hostName))
            {
                _logger.Error("Empty hostName supplied");
                throw new ArgumentNullException(nameof(hostName));
            }

            try
            {
                var serverList = BuildServerList(servers, includeDefaultServers, shouldUsePublicServers);

                // Parallel queries are used only with two or more servers; a single-server or
                // non-broadcast request takes the sequential path.
                if (broadcast && serverList.Count > 1)
                {
                    return await ResolveBroadcastAsync(hostName, serverList, queryTimeoutMs, useCache, ct).ConfigureAwait(false);
                }
                return await ResolveSequentialAsync(hostName, serverList, queryTimeoutMs, useCache, ct).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // Catches everything, including cancellation through ct, and reports it as an
                // empty result.
                _logger.Error(e, "Failed to resolve " + hostName);
                return new List<IPAddress>(); 
            }
        }
        
        private static List<IPAddress> GetSystemDnsServers()
        {
            // Only adapters that are up contribute, and an address listed by several adapters is
            // kept once.
            return DorlaTor.Core.NetworkInterfaceHelper.GetAllInterfaces()
                .Where(adapter => adapter.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
                .SelectMany(adapter => adapter.DnsAddresses)
                // Only IPv4 system DNS servers are used.
                .Where(ip => ip.AddressFamily == AddressFamily.InterNetwork)
                .Distinct()
                .ToList();
        }

        internal static List<IPAddress> BuildServerList(IEnumerable<IPAddress> servers,
            bool includeDefaultServers,
            bool shouldUsePublicServers)
        {
            // Null entries in the caller's list are dropped, and a null list becomes empty.
            var serverList = servers?.Where(server => server != null).ToList() ?? new List<IPAddress>();
            var (publicServers, publicServersChina) = PublicDnsResolvers.Snapshot();

            // With the China selection active the system servers are skipped and the public
            // servers are always added. Otherwise the system servers are added when requested or
            // when no servers were given, and the public servers when requested or when the list
            // is still empty.
            if (!publicServersChina)
            {
                if (includeDefaultServers || serverList.Count == 0)
                {
                    serverList.AddRange(GetSystemDnsServers());
                }
            }

            // Example: with one caller server, includeDefaultServers false, shouldUsePublicServers
            // false and no China selection, the list is not empty, so both the system and the
            // public servers are skipped and the single server takes the sequential path. With no
            // servers given, the system servers are added, and the public set joins only if
            // requested or if no system server was found.
            if (shouldUsePublicServers || publicServersChina || serverList.Count == 0)
            {
                serverList.AddRange(publicServers);
            }

            // Distinct removes a caller server that also appears among the system or public
            // servers.
            return serverList.Distinct().ToList();
        }

        private static async Task<List<IPAddress>> ResolveSequentialAsync(string host,
            List<IPAddress> servers,
            int timeoutMs,
            bool useCache,
            CancellationToken ct)
        {
            _logger.Trace($"Sequential resolving {host} using {servers.Count} servers");

            var question = new DnsQuestion(host, QueryType.A, QueryClass.IN);
            // All servers go into the options of this single query; an empty list falls back to
            // options built without explicit servers.
            var queryOptions = servers.Count > 0
                                ? new DnsQueryAndServerOptions(servers.ToArray())
                                : new DnsQueryAndServerOptions();
            queryOptions.UseCache = useCache;
            queryOptions.Timeout = TimeSpan.FromMilliseconds(timeoutMs);
            // These settings override the shared client's defaults for this call only.
            queryOptions.Retries = DEFAULT_RETRIES;

            var resp = await _client.QueryAsync(question, queryOptions, ct).ConfigureAwait(false);
            // A response code other than NoError becomes an empty list.
            if (resp.Header.ResponseCode != DnsHeaderResponseCode.NoError)
            {
                _logger.Warn($"Error in DNS response for {host}: response code: {resp.Header.ResponseCode}");
                return Array.Empty<IPAddress>().ToList(); 
            }

            var resolvedIps = ExtractAddresses(resp, AddressFamily.InterNetwork);
            _logger.Trace($"Sequential resolve finished - SUCCESS {resolvedIps.Count} addresses");

            return resolvedIps; 
        }

        private static async Task<List<IPAddress>> ResolveBroadcastAsync(string host,
            List<IPAddress> servers,
            int timeoutMs,
            bool useCache,
            CancellationToken callerToken)
        {
            _logger.Trace($"Broadcast resolving {host} using {servers.Count} servers");

            // Use an overall timeout that cancels the broadcast if no response
            // arrives within timeoutMs - without this tasks[] may hang indefinitely
            var timeoutCts = new CancellationTokenSource(timeoutMs);
            // Cancelling either the caller's token or the overall timeout stops every per-server
            // query.
            var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(callerToken, timeoutCts.Token);

            var tasks = servers.Select(server =>
            {
                var question = new DnsQuestion(host, QueryType.A, QueryClass.IN);
                var queryOptions = new DnsQueryAndServerOptions(new[] { server });
                queryOptions.UseCache = useCache;
                queryOptions.Timeout = TimeSpan.FromMilliseconds(DEFAULT_BROADCAST_TIMEOUT_MS);
                queryOptions.Retries = BROADCAST_RETRIES;

                // Queries start as ToList materializes the sequence, so all servers are asked at
                // once.
                return _client.QueryAsync(question, queryOptions, linkedCts.Token);
            }).ToList();

            var remainingTasks = tasks.ToList();
            IDnsQueryResponse firstSuccessResp = null;

            try
            {
                // Tasks are taken in completion order; each is removed once seen so WhenAny never
                // returns it again.
                while (remainingTasks.Count > 0 && firstSuccessResp == null)
                {
                    var finished = await Task.WhenAny(remainingTasks).ConfigureAwait(false);
                    remainingTasks.Remove(finished);

                    try
                    {
                        var resp = await finished.ConfigureAwait(false);
                        // The first NoError answer wins even if it holds no A records, in which
                        // case the result is an empty list.
                        if (resp.Header.ResponseCode == DnsHeaderResponseCode.NoError)
                        {
                            firstSuccessResp = resp;
                            break;
                        }
                        _logger.Trace($"DNS server returned error code: {resp.Header.ResponseCode}");
                    }
                    catch (Exception e)
                    {
                        // A failure from one server is logged and the loop moves on to the next
                        // one to finish.
                        _logger.Trace($"DNS server failed: {e.GetType().Name} - {e.Message}");
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Trace($"Broadcast query failed: {e.GetType().Name} - {e.Message}");
            }
            finally
            {
                // Stops the queries still running once a winner is found or the loop has ended.
                linkedCts.Cancel();

                // Reap the losing/cancelled queries without blocking the caller: observe their
                // faults here (keeps UnobservedTaskException off the finalizer path) and dispose
                // the token sources only after every query has drained.
                _ = Task.WhenAll(tasks).ContinueWith(allQueries =>
                {
                    var aggregate = allQueries.Exception;
                    var failed = tasks.Count(query => query.IsFaulted || query.IsCanceled);
                    if (failed > 0)
                    {
                        _logger.Trace($"{failed} of {tasks.Count} DNS queries for {host} ended in failure or cancellation: {aggregate?.GetBaseException().Message}");
                    }
                    linkedCts.Dispose();
                    timeoutCts.Dispose();
                }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);

                _logger.Trace("Resolve Finished - " + (firstSuccessResp != null
                    ? $"SUCCESS {ExtractAddresses(firstSuccessResp, AddressFamily.InterNetwork).Count} addresses"
                    : "FAILED: All DNS servers failed or returned no results"));
            }

            // No winner, because every server failed or errored or the deadline passed, gives an
            // empty list.
            return firstSuccessResp != null
                ? ExtractAddresses(firstSuccessResp, AddressFamily.InterNetwork)
                : Array.Empty<IPAddress>().ToList();
        }

        private static List<IPAddress> ExtractAddresses(IDnsQueryResponse resp, AddressFamily family)
        {
            // Only IPv4 is handled, and any other family yields an empty list; A-record addresses
            // are deduplicated and nulls dropped.
            if (family == AddressFamily.InterNetwork)
            {
                return resp.Answers.ARecords()
                    .Select(answer => answer.Address)
                    .Where(answer => answer != null)
                    .Distinct()
                    .ToList();
            }
            return Array.Empty<IPAddress>().ToList(); 
        }
    }
}
