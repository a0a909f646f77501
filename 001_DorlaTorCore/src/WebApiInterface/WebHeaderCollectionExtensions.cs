/*
 * Reads account and update metadata from API response headers. Each accessor accepts a null
 * collection and returns false, null or the default date when a header is missing.
 */
using System;
using System.Globalization;
using System.Net;

namespace DorlaTor.Core.WebApiInterface
{
    public static class WebHeaderCollectionExtensions
    {
        public static DateTime GetPrivateConfigsChangeTime(this WebHeaderCollection headers)
        {
            // On a missing or unparsable header the time stays DateTime.MinValue, and
            // RoundtripKind keeps a trailing "Z" as a UTC value.
            DateTime.TryParse(headers?["X-SVPNAPI-Last-Deploy-At"], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var time);
            return time;
        }

        public static bool IsTrial(this WebHeaderCollection headers) => IsTrue(headers?["X-Account-Trial"]);

        public static bool HasAccountExpired(this WebHeaderCollection headers) => IsTrue(headers?["X-Account-Expired"]);

        /// <summary>
        /// Through GetDate, a value lacking an offset is taken as UTC.
        /// </summary>
        public static DateTimeOffset? GetAccountExpirationDate(this WebHeaderCollection headers) => GetDate(headers?["X-Account-Expires-At"]);

        public static DateTimeOffset? GetVpnLocationsUpdatedAt(this WebHeaderCollection headers) => GetDate(headers?["X-VpnLocations-Updated-At"]);

        public static DateTimeOffset? GetAppConfigUpdatedAt(this WebHeaderCollection headers) => GetDate(headers?["X-AppConfig-Updated-At"]);

        // "true" in any case, or "1"; a missing header is false.
        private static bool IsTrue(string value) => value == "1" || bool.TryParse(value, out var flag) && flag;

        // A missing or unparsable date is null.
        private static DateTimeOffset? GetDate(string value) =>
            DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date) ? date : (DateTimeOffset?) null;
    }
}
