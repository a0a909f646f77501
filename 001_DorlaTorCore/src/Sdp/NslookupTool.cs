/*
 * Resolves a host name by running nslookup and taking every dotted-quad-shaped match from its
 * output. The first match is skipped, because nslookup's usual output lists the answering DNS
 * server's address first.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using DorlaTor.Core.Extensions;

namespace DorlaTor.Core.Sdp
{
    internal class NslookupTool
    {
        private static readonly Regex IpRegex = new Regex(@"(?<ip>\d+.\d+.\d+.\d+)");

        public static string[] GetIpAddresses(string host)
        {
            const string toolName = "nslookup";
            ProcessExtensions.TryExecute(
                toolName,
                new[] {host},
                out var executionDetails);

            // A nonzero exit code throws a plain Exception whose message is the captured error
            // output.
            if (executionDetails.ExitCode != 0)
            {
                throw new Exception(executionDetails.Error);
            }

            // Only IPv4-shaped text is matched, so IPv6 answers are dropped. A host with no
            // matching answers gives an empty array.
            var ips = IpRegex
                .Matches(executionDetails.Output)
                .Cast<Match>()
                .Skip(1)
                .Select(m => m.Groups["ip"].Value)
                .ToArray();

            return ips;
        }
    }
}
