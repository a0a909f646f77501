/*
 * Wraps a deserialized web API result together with its raw body, headers and status.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace DorlaTor.Core
{
    public class WebApiResponse<T>
    {
        public T Content { get; set; }
        public string RawContent { get; set; }
        public WebHeaderCollection Headers { get; set; }
        public HttpStatusCode HttpStatus { get; set; }

        /// <summary>
        /// Lets a response be used where T is expected; a null response converts to default(T).
        /// </summary>
        public static implicit operator T(WebApiResponse<T> response)
        {
            if (response == null) { return default; }

            return response.Content;
        }

        public override string ToString()
        {
            return $"{(int)HttpStatus} {RawContent} | Headers: {Headers}";
        }
    }
}
