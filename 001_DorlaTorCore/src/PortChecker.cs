/*
 * Builds a plain-text report of a reachability test for a host and TCP port, and reports failures
 * as lines in that report. Check first classifies the input with Uri.CheckHostName; only DNS names
 * go through AppendResolvedAddresses, which writes the resolved addresses or the lookup error into
 * the same StringBuilder. Check then starts a TCP connect, waits up to one second, and turns a
 * fault, timeout or cancellation into a final line before returning early. SafeDispose and the
 * closing step only log their own failures, so socket cleanup does not change the report.
 */
using NLog;
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DorlaTor.Core
{
    public class PortChecker
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private const int DNS_TIMEOUT_MS = 3000;      // maximum time to resolve hostname
        private const int CONNECT_TIMEOUT_MS = 1000;  // maximum time to wait for TCP connect

        public static string Check(string hostOrIp, int port, CancellationToken cancellationToken = default(CancellationToken))
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"Running port check for {hostOrIp}:{port}...");

            UriHostNameType hostType;
            try
            {
                // IPv4 and IPv6 literals skip the DNS step; any result other than Dns, including
                // Unknown, still goes on to the connect attempt, which reports its own error.
                hostType = Uri.CheckHostName(hostOrIp);
            }
            catch (Exception ex)
            {
                sb.AppendLine($"Error parsing hostname: {ex.Message}\n");
                return sb.ToString();
            }

            if (hostType == UriHostNameType.Dns)
            {
                sb.AppendLine($"Dns lookup for host {hostOrIp}...");
                AppendResolvedAddresses(sb, hostOrIp, cancellationToken);
            }

            // AppendResolvedAddresses swallows cancellation and only writes a line, so this check
            // is what stops Check from starting a connect after the token fired.
            if (cancellationToken.IsCancellationRequested)
            {
                sb.AppendLine($"Port check cancelled for {hostOrIp}:{port}\n");
                return sb.ToString();
            }

            // TCP connect with explicit timeout + propagate cancellation
            TcpClient tcpClient = null;
            try
            {
                tcpClient = new TcpClient();
                var connectTask = tcpClient.ConnectAsync(hostOrIp, port);

                // The continuation reads t.Exception, so a fault that arrives after the wait has
                // given up is still observed and not raised later as an unobserved task exception.
                connectTask.ContinueWith(t => t.Exception);

                // Returns false once CONNECT_TIMEOUT_MS elapses; a cancelled token makes it throw
                // OperationCanceledException, handled by the first catch below.
                bool connectedInTime = connectTask.Wait(CONNECT_TIMEOUT_MS, cancellationToken);

                if (connectTask.Exception != null)
                {
                    // Unwrap so the existing catch blocks still work.
                    throw connectTask.Exception.InnerException;
                }

                // Reaching here means the wait gave up, so the pending connect is abandoned and
                // the catch below disposes the client.
                if (!connectedInTime || !connectTask.IsCompleted)
                {
                    // timeout
                    throw new Exception($"Timeout waiting for connect after {CONNECT_TIMEOUT_MS} ms");
                }
            }
            catch (OperationCanceledException)
            {
                SafeDispose(tcpClient);

                sb.AppendLine($"Port check cancelled for {hostOrIp}:{port}\n");
                return sb.ToString();
            }
            catch (Exception ex)
            {
                SafeDispose(tcpClient);

                sb.AppendLine($"Error connecting to {hostOrIp}:{port} - {ex.Message}\n");
                return sb.ToString();
            }

            // best-effort close
            try { tcpClient.Close(); } catch (Exception closeEx) { _logger.Warn(closeEx, "Port check: socket close failed"); }

            // Only reached when the connect completed within the timeout without a fault.
            sb.AppendLine("Port check finished successfully.\n");
            return sb.ToString();
        }

        /// <summary>
        /// Writes one indented "family address" line per resolved address, or a single timeout,
        /// cancellation or error line, and never lets an exception reach Check.
        /// </summary>
        private static void AppendResolvedAddresses(StringBuilder sb, string hostOrIp, CancellationToken cancellationToken)
        {
            try
            {
                var resolveTask = Dns.GetHostAddressesAsync(hostOrIp);

                resolveTask.ContinueWith(t => t.Exception, TaskScheduler.Default);

                // A faulted lookup makes Wait throw AggregateException, reported below with its
                // inner message; false here means the 3000 ms limit passed.
                if (!resolveTask.Wait(DNS_TIMEOUT_MS, cancellationToken))
                {
                    sb.AppendLine($"Timeout resolving hostname {hostOrIp} after {DNS_TIMEOUT_MS} ms");
                    return;
                }

                // An empty address list writes nothing after the lookup header.
                foreach (var ip in resolveTask.Result)
                {
                    sb.AppendLine($"   {ip.AddressFamily} {ip}");
                }
            }
            catch (OperationCanceledException)
            {
                sb.AppendLine($"Cancelled resolving hostname {hostOrIp}");
            }
            catch (AggregateException ex)
            {
                sb.AppendLine($"Error resolving hostname: {ex.InnerException?.Message ?? ex.Message}");
            }
            catch (Exception ex)
            {
                sb.AppendLine($"Error resolving hostname: {ex.Message}");
            }
        }

        /// <summary>
        /// Accepts null because the TcpClient constructor can throw before tcpClient is assigned.
        /// </summary>
        private static void SafeDispose(TcpClient client)
        {
            try { client?.Dispose(); }
            catch (Exception ex) { _logger.Warn(ex, "Port check: socket dispose failed"); }
        }
    }
}
