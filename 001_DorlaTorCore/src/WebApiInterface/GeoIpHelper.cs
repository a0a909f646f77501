/*
 * Fetches the caller's public IP through the SMB web API client and wraps it in a GeoIpResult.
 * Every result carries a non-null GeoIpInfo, which falls back to the shared UNKNOWN_GEOIP
 * sentinel. The IP helpers reject that sentinel's "Unknown" text along with blank or unparsable
 * strings. IsRoutablePublicIpv4 also drops IPv6 addresses and IPv4 addresses in non-public ranges.
 */
using Newtonsoft.Json;
using NLog;
using DorlaTor.Core.WebApiForSmb;
using System;
using System.Net;
using System.Net.Sockets;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Logger = NLog.Logger;

namespace DorlaTor.Core.WebApiInterface
{
    public class GeoIpResult
    {
        public GeoIpInfo GeoIpInfo { get; set; }
        public GeoIpResultType ResultType { get; set; }
    }

    public enum GeoIpResultType
    {
        Successful,
        Cancelled,
        Failed,
    }

    public class GeoIpHelper
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Sentinel shared by every failed or cancelled result; IsUsablePublicIp compares against
        /// its Ip value, so callers can test any result's IP without null checks.
        /// </summary>
        public static GeoIpInfo UNKNOWN_GEOIP = new GeoIpInfo()
        {
            Ip = "Unknown",
        };

        public static GeoIpResult FetchGeoIpInfo(CancellationToken token = default(CancellationToken))
        {
            try
            {
                var smbWebApiClient = WebApi.NewSmbWebApiClient(null);
                var geoIpInfo = smbWebApiClient.GetGeoIp(token);
                // A null reply counts as a failure rather than an exception, and the result still
                // gets the sentinel.
                return CreateResult(geoIpInfo != null ? GeoIpResultType.Successful : GeoIpResultType.Failed, geoIpInfo ?? UNKNOWN_GEOIP);
            }
            catch (Exception e)
            {
                // Cancelled is reported only when the inner exception is a TaskCanceledException
                // and this caller's token was cancelled; a TaskCanceledException without a
                // cancelled token falls through to Failed.
                if (e.InnerException is TaskCanceledException && token.IsCancellationRequested)
                {
                    Logger.Warn("GeoIP fetch request was cancelled");
                    return CreateResult( GeoIpResultType.Cancelled);
                }

                Logger.Error(e, "Failed to fetch GeoIP");
                return CreateResult( GeoIpResultType.Failed);
            }
        }

        public static bool IsUsablePublicIp(string publicIp)
        {
            return IsUsablePublicIp(publicIp, out _);
        }

        private static bool IsUsablePublicIp(string publicIp, out IPAddress parsedAddress)
        {
            parsedAddress = null;
            return !string.IsNullOrWhiteSpace(publicIp)
                && publicIp != UNKNOWN_GEOIP.Ip
                && IPAddress.TryParse(publicIp, out parsedAddress);
        }

        public static bool IsRoutablePublicIpv4(string publicIp)
        {
            // IPv6 addresses and the sentinel fail here, so only parsed IPv4 addresses reach the
            // byte checks.
            if (!IsUsablePublicIp(publicIp, out var ip) || ip.AddressFamily != AddressFamily.InterNetwork)
                return false;

            var ipv4Bytes = ip.GetAddressBytes();
            return !(ipv4Bytes[0] == 0
                || ipv4Bytes[0] == 10
                || ipv4Bytes[0] == 127
                || ipv4Bytes[0] >= 224
                || (ipv4Bytes[0] == 100 && ipv4Bytes[1] >= 64 && ipv4Bytes[1] <= 127)
                || (ipv4Bytes[0] == 169 && ipv4Bytes[1] == 254)
                || (ipv4Bytes[0] == 172 && ipv4Bytes[1] >= 16 && ipv4Bytes[1] <= 31)
                || (ipv4Bytes[0] == 192 && ipv4Bytes[1] == 168)
                || (ipv4Bytes[0] == 192 && ipv4Bytes[1] == 0 && ipv4Bytes[2] == 2)
                || (ipv4Bytes[0] == 198 && ipv4Bytes[1] == 51 && ipv4Bytes[2] == 100)
                || (ipv4Bytes[0] == 203 && ipv4Bytes[1] == 0 && ipv4Bytes[2] == 113));
        }

        /// <summary>
        /// Every exit of FetchGeoIpInfo goes through here, which is what keeps GeoIpInfo from ever
        /// being null.
        /// </summary>
        private static GeoIpResult CreateResult(GeoIpResultType resultType, GeoIpInfo geoIpInfo = null)
        {
            return new GeoIpResult
            {
                GeoIpInfo = geoIpInfo ?? UNKNOWN_GEOIP,
                ResultType = resultType
            };
        }
    }
}
