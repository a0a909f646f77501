using System;
using System.Threading;
using NLog;
using TimeZoneConverter;

namespace DorlaTor.Core.Misc
{
    /// <summary>
    /// Maps the client machine's time zone to an IANA time zone id
    /// (e.g. "America/New_York"), converting Windows ids through TimeZoneConverter.
    /// </summary>
    public static class TimeZoneIds
    {
        // A time zone with no IANA equivalent is mapped to a fixed-offset "Etc/GMT±N" id. The
        // IANA/POSIX convention is inverted: Etc/GMT+N is UTC-N and Etc/GMT-N is UTC+N, so the
        // sign of the offset is negated when building the id.
        private const string UTC_IANA_ID = "Etc/UTC";
        /// <summary>
        /// Etc/GMT+12 (UTC-12) is the most westerly fixed-offset id, so offsets below -12h cannot
        /// be expressed and fall back to Etc/UTC.
        /// </summary>
        private const int MIN_ETC_GMT_OFFSET_HOURS = -12;

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set to 1 by the first fallback so the warning is written once per process, even when
        /// several threads hit an unmapped zone at once.
        /// </summary>
        private static int _fallbackLogged;

        /// <summary>IANA time zone id of the machine's local time zone.</summary>
        public static string LocalIana => ToIana(TimeZoneInfo.Local);

        /// <summary>Converts a (possibly Windows) time zone to its IANA id.</summary>
        public static string ToIana(TimeZoneInfo zone)
        {
            // TimeZoneConverter maps the Windows id to its IANA id.
            if (TZConvert.TryWindowsToIana(zone.Id, out var iana))
            {
                return iana;
            }

            // No IANA equivalent (e.g. a custom or newly-added Windows zone) - fall back to a
            // fixed-offset IANA id derived from the zone's base (non-DST) UTC offset.
            var fallback = OffsetToEtcId(zone.BaseUtcOffset);
            // Interlocked.Exchange returns the previous value, so only the single caller that
            // flips 0 to 1 logs.
            if (Interlocked.Exchange(ref _fallbackLogged, 1) == 0)
            {
                _logger.Warn($"No IANA id for Windows time zone '{zone.Id}', using '{fallback}'");
            }

            return fallback;
        }

        // Builds an Etc/GMT±N id from a UTC offset, accounting for the inverted sign convention.
        // Exact-hour offsets only; anything else (or an offset below -12h) becomes Etc/UTC.
        private static string OffsetToEtcId(TimeSpan offset)
        {
            // Half-hour zones such as UTC+5:30 have non-zero Minutes and map to Etc/UTC rather
            // than a wrong whole-hour id.
            if (offset == TimeSpan.Zero || offset.Minutes != 0 || offset.Hours < MIN_ETC_GMT_OFFSET_HOURS)
            {
                return UTC_IANA_ID;
            }

            // For example UTC+3 gives "Etc/GMT-3" and UTC-5 gives "Etc/GMT+5".
            return offset > TimeSpan.Zero ? $"Etc/GMT-{offset.Hours}" : $"Etc/GMT+{-offset.Hours}";
        }
    }
}
