/*
 * Account and session state for a user. The internal constructor reads trial, expiry, the
 * expiration date and two update timestamps from web API response headers, while the public
 * constructor takes explicit values and reads no headers.
 */
using System;
using System.Net;

namespace DorlaTor.Core.WebApiInterface
{
    public class AccountAndSessionStatus
    {
        internal AccountAndSessionStatus(SessionStatus sessionStatus, WebHeaderCollection apiResponseHeaders)
            : this(
                sessionStatus: sessionStatus,
                isInTrial: apiResponseHeaders.IsTrial(),
                isExpired: apiResponseHeaders.HasAccountExpired()
            )
        {
            this.AccountExpirationDate = apiResponseHeaders.GetAccountExpirationDate();
            // A missing header becomes DateTimeOffset.MinValue, which is earlier than now, so a
            // missing timestamp always marks that data as needing an update.
            this.VpnLocationsUpdatedAt = apiResponseHeaders.GetVpnLocationsUpdatedAt() ?? DateTimeOffset.MinValue;
            this.AppConfigUpdatedAt = apiResponseHeaders.GetAppConfigUpdatedAt() ?? DateTimeOffset.MinValue;
            // The check is true when the timestamp lies before the current time, so a timestamp of
            // 10:00 read at 10:05 gives true, and a future timestamp gives false.
            this.IsVpnLocationsUpdateNeeded = DateTimeOffset.Compare(this.VpnLocationsUpdatedAt, DateTimeOffset.Now) < 0;
            this.IsAppConfigUpdateNeeded = DateTimeOffset.Compare(this.AppConfigUpdatedAt, DateTimeOffset.Now) < 0;
        }

        /// <summary>
        /// On this path the two timestamps keep their default values and both update flags stay
        /// false.
        /// </summary>
        public AccountAndSessionStatus(SessionStatus sessionStatus, bool isInTrial = false, bool isExpired = false)
        {
            this.IsInTrial = isInTrial;
            this.SessionStatus = sessionStatus;
            this.IsExpired = isExpired;
        }

        public SessionStatus SessionStatus { get; }
        public bool IsInTrial { get; }
        public bool IsExpired { get; }

        public DateTimeOffset? AccountExpirationDate { get; set; }
        public DateTimeOffset AppConfigUpdatedAt { get; set; }
        public DateTimeOffset VpnLocationsUpdatedAt { get; set; }
        public bool IsVpnLocationsUpdateNeeded { get; }
        public bool IsAppConfigUpdateNeeded { get; }
    }
}
