/*
 * Serializes its own key/value pairs into an application/x-www-form-urlencoded body, joined with
 * "&" in dictionary enumeration order, and ToString returns the same text.
 */
using System.Collections.Generic;
using System.Text;
using System.Web;
using DorlaTor.Core.ParseApi;


namespace DorlaTor.Http
{
    public class HttpBodyForm : Dictionary<string, string>, IHttpContent
    {
        public override string ToString()
        {
            return GetContent();
        }

        public string ContentType => "application/x-www-form-urlencoded";

        public string GetContent()
        {
            var bldr = new StringBuilder();
            foreach (var data in this)
            {
                if (bldr.Length != 0)
                {
                    bldr.Append("&");
                }

                // Only values are URL-encoded and keys are appended as stored, e.g. {"q": "a b"}
                // gives "q=a+b".
                var escaped = HttpUtility.UrlEncode(data.Value);
                bldr.Append(data.Key).Append("=").Append(escaped);
            }

            return bldr.ToString();
        }
    }
}
