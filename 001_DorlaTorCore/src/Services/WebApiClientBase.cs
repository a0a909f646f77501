using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using NLog;
using DorlaTor.Core.WebApiInterface;

namespace DorlaTor.Core.Services
{
    /// <summary>
    /// Sends JSON requests to a web API with HttpWebRequest and reads the JSON answers.
    /// </summary>
    public abstract class WebApiClientBase
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The API's base address, ending with "/".
        /// </summary>
        public Uri Host { get; set; }

        /// <summary>
        /// Sends the request, retrying as the options allow. The session token is only masked in
        /// the log here; the caller puts it into the headers.
        /// </summary>
        protected WebApiResponse<TResult> SendRequest<TResult>(Uri uri, string method, object dataToSend,
            string sessionToken = null, WebHeaderCollection headers = null, RequestOptions options = null)
        {
            options ??= new RequestOptions();
            var body = dataToSend == null ? null : JsonConvert.SerializeObject(dataToSend);
            var secrets = (options.StringsToSanitizeInLogs ?? new string[0]).Concat(new[] {sessionToken})
                .Where(s => !string.IsNullOrEmpty(s)).ToArray();
            for (var attempt = 0;; attempt++)
            {
                try
                {
                    Logger.Trace(() => Sanitize($"Sending request (attempt {attempt}): {method} {uri} {body}", secrets));
                    return Send<TResult>(uri, method, body, headers);
                }
                catch (Exception e)
                {
                    var ex = ReadException(e);
                    Logger.Warn(Sanitize($"Request {method} {uri} failed: {ex.Message}", secrets));
                    if (attempt < options.NumRetries && options.CanRetry != null && options.CanRetry(ex))
                    {
                        continue;
                    }

                    if (options.ThrowExceptions)
                    {
                        throw ex;
                    }

                    var wc = ex as CaughtWebException;
                    return wc?.HttpStatus == null ? null : new WebApiResponse<TResult>
                    {
                        HttpStatus = wc.HttpStatus.Value,
                        Headers = wc.HttpHeaders,
                        RawContent = wc.ResponseText
                    };
                }
            }
        }

        /// <summary>
        /// Turns a failure of the request into the exception callers see.
        /// </summary>
        protected virtual Exception ReadException(Exception ex)
        {
            return CaughtWebException.ReadException(ex);
        }

        private static WebApiResponse<TResult> Send<TResult>(Uri uri, string method, string body,
            WebHeaderCollection headers)
        {
            var request = (HttpWebRequest) WebRequest.Create(uri);
            request.Method = method;
            request.Accept = "application/json";
            foreach (string name in headers ?? new WebHeaderCollection())
            {
                request.Headers.Add(name, headers[name]);
            }

            if (body != null || method == "POST" || method == "PUT")
            {
                var bytes = Encoding.UTF8.GetBytes(body ?? string.Empty);
                request.ContentType = "application/json";
                request.ContentLength = bytes.Length;
                using var stream = request.GetRequestStream();
                stream.Write(bytes, 0, bytes.Length);
            }

            using var response = (HttpWebResponse) request.GetResponse();
            using var reader = new StreamReader(response.GetResponseStream() ?? Stream.Null);
            var raw = reader.ReadToEnd();
            return new WebApiResponse<TResult>
            {
                HttpStatus = response.StatusCode,
                Headers = response.Headers,
                RawContent = raw,
                Content = Parse<TResult>(raw)
            };
        }

        /// <summary>
        /// An empty or unparsable body gives default(TResult).
        /// </summary>
        private static TResult Parse<TResult>(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return default;
            }

            try
            {
                return JsonConvert.DeserializeObject<TResult>(raw);
            }
            catch (JsonException)
            {
                return default;
            }
        }

        private static string Sanitize(string text, string[] secrets)
        {
            return secrets.Aggregate(text, (t, s) => t.Replace(s, "***"));
        }
    }
}
