using System;
using System.Globalization;
using System.Net;

namespace DorlaTor.Core.WebApiInterface
{
    public static class WebHeaderCollectionExtensions
    {
        public static DateTime GetPrivateConfigsChangeTime(this WebHeaderCollection headers)
        {
            // Returns DateTime.MinValue when the header is missing, unparsable or the collection
            // is null.
            DateTime.TryParse(headers?["X-SVPNAPI-Last-Deploy-At"], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var time);
            return time;
        }

    }
}
