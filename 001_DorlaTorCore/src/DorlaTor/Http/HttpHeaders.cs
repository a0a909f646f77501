/*
 * Keeps HTTP header name/value pairs in a dictionary, with typed accessors for Content-Type,
 * Content-Length and host. It writes them out as "Name: value" lines, directly to a writer or
 * through ToString.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace DorlaTor.Http
{
    public class HttpHeaders
    {
        /// <summary>
        /// The default comparer is case-sensitive, so "host" and "Host" are stored as separate
        /// headers.
        /// </summary>
        private readonly Dictionary<string, string> httpHeaders = new();

        public string ContentType
        {
            get
            {
                httpHeaders.TryGetValue("Content-Type", out string contentType);
                return contentType;
            }
            set => httpHeaders["Content-Type"] = value;
        }

        public long ContentLength
        {
            get
            {
                httpHeaders.TryGetValue("Content-Length", out var stringValue);
                // A missing or unparsable value yields 0. NumberStyles.None also rejects signs and
                // whitespace, so " 12" or "-5" reads as 0.
                long.TryParse(stringValue, NumberStyles.None, CultureInfo.InvariantCulture.NumberFormat,
                    out long result);
                return result;
            }
            set => httpHeaders["Content-Length"] =
                value.ToString(CultureInfo.InvariantCulture.NumberFormat);
        }

        public string Host
        {
            get
            {
                httpHeaders.TryGetValue("host", out var contentType);
                return contentType;
            }
            set => httpHeaders["host"] = value;
        }

        public string this[string headerName]
        {
            // Unlike the typed getters, the indexer throws KeyNotFoundException for an absent
            // header.
            get => httpHeaders[headerName];
            set => httpHeaders[headerName] = value;
        }

        public void WriteTo(TextWriter sw)
        {
            // Lines come out in dictionary enumeration order and end with the writer's own
            // newline.
            foreach (var keyVal in httpHeaders)
                sw.WriteLine(keyVal.Key + ": " + keyVal.Value);
        }

        public override string ToString()
        {
            var stringBuilder = new StringBuilder();
            using (var sw = new StringWriter(stringBuilder))
            {
                this.WriteTo(sw);
            }

            return stringBuilder.ToString();
        }
    }
}
