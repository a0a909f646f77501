/*
 * Exception for HTTP calls. For a failed response it keeps the status, headers, content type and
 * body text; for a transport error it keeps only the inner exception's message, in ResponseText.
 */
using System;
using System.Net;
using System.IO;
using System.Net.Http;
using System.Text.Json.Serialization;
using NLog;
using System.Net.Http.Headers;

namespace DorlaTor.Core.WebApiInterface
{
    public class HttpClientException : Exception
    {
        public HttpStatusCode? HttpStatus { get; }
        public HttpResponseHeaders HttpHeaders { get; }
        public string ResponseText { get; }
        public string ResponseContentType { get; }

        /// <summary>
        /// True when no HTTP status was captured, as with the inner-exception constructor or a null
        /// response, or when the status is 408; any other status means the server answered.
        /// </summary>
        public bool NetworkIssue
        {
            get
            {
                if (HttpStatus.HasValue)
                {
                    return HttpStatus == HttpStatusCode.RequestTimeout ? true : false;
                }
                return true;
            }
        }

        public HttpClientException(HttpResponseMessage responseMessage)
        {
            if (responseMessage != null)
            {
                HttpStatus = responseMessage.StatusCode;
                HttpHeaders = responseMessage.Headers;
                ResponseContentType = responseMessage.Content?.Headers?.ContentType?.ToString();
                // The body is read synchronously to its end, so building this exception blocks
                // until the content is consumed.
                using var stream = responseMessage.Content.ReadAsStream();
                using var textReader = new StreamReader(stream);
                ResponseText = textReader.ReadToEnd();
            }
        }

        public HttpClientException(Exception innerException, string message = null)
            : base(message ?? innerException.Message, innerException)
        {
            HttpStatus = null;
            HttpHeaders = null;
            ResponseText = innerException.Message;
            ResponseContentType = null;
        }
    }
}
