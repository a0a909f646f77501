/*
 * Turns a WebException into an exception that keeps the HTTP status, headers, content type and
 * full response body after the response is gone. ReadException converts WebExceptions and returns
 * any other exception unchanged.
 */
using System;
using System.IO;
using System.Net;

namespace DorlaTor.Core.WebApiInterface
{
    /// <summary>
    /// Generic exception implementation for most HTTP connection issues with a remote server.
    /// </summary>
    public class CaughtWebException : Exception
    {
        public WebExceptionStatus Status { get; }
        public HttpStatusCode? HttpStatus { get; }
        public string ResponseText { get; }
        public WebHeaderCollection HttpHeaders { get; } = new WebHeaderCollection();
        public string ResponseContentType { get; }
        public IWebExDetails ExceptionDetails { get; set; }

        /// <summary>
        /// Built from known parts with no message, so Status and ResponseContentType stay at their
        /// defaults.
        /// </summary>
        internal CaughtWebException(HttpStatusCode? httpStatus, string responseText, WebHeaderCollection httpHeaders)
        {
            HttpStatus = httpStatus;
            ResponseText = responseText;
            HttpHeaders = httpHeaders;
        }

        public CaughtWebException(WebException webEx) : base(webEx.Message)
        {
            if (webEx == null)
            {
                throw new ArgumentNullException(nameof(webEx));
            }

            // Status, headers and content type come only from an HTTP response, so a failure with
            // no response leaves HttpStatus null.
            if (webEx.Response is HttpWebResponse response)
            {
                HttpStatus = response.StatusCode;
                HttpHeaders = response.Headers;
                ResponseContentType = response.ContentType;
            }
            Status = webEx.Status;

            if (webEx.Response != null)
            {
                // The body is read to the end and the stream disposed, and a null stream reads as
                // empty text.
                using var stream = webEx.Response.GetResponseStream();
                using var reader = new StreamReader(stream ?? Stream.Null);
                ResponseText = reader.ReadToEnd();
            }
        }

        public static Exception ReadException(Exception ex)
        {
            if (!(ex is WebException webEx))
            {
                return ex;
            }

            return new CaughtWebException(webEx);
        }
    }
}
