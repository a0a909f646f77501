/*
 * Adds a per-request timeout to System.Net.WebClient by copying RequestTimeoutMs into each request
 * it creates.
 */
#region

using System;
using System.Net;

#endregion

namespace DorlaTor
{
    internal class WebClient : System.Net.WebClient
    {
        /// <summary>
        /// In milliseconds, as for WebRequest.Timeout.
        /// </summary>
        public int RequestTimeoutMs { get; set; }

        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest result = base.GetWebRequest(address);
            if (result != null)
            {
                result.Timeout = this.RequestTimeoutMs;
            }

            return result;
        }
    }
}
