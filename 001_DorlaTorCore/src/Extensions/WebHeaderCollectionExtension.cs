/*
 * Flattens HTTP headers into one line of Key:Value pairs, each followed by a space, for example
 * "Accept:text/html ". A null or empty collection gives an empty string.
 */
using System.Net;
using System.Text;

namespace DorlaTor.Core.Extensions
{
    public static class WebHeaderCollectionExtension
    {
        public static string ToLine(this WebHeaderCollection coll)
        {
            if (coll == null || coll.Count == 0)
                return string.Empty;

            var builder = new StringBuilder();
            foreach (var key in coll)
                builder.Append(key).Append(":").Append(coll.Get((string)key)).Append(" ");
            return builder.ToString();
        }
    }
}
