/*
 * Abstracts the HTTP transport as GET and POST calls that return either the raw response text or a
 * value of type T. Each call takes headers, an optional timeout in milliseconds and a cancellation
 * token. A POST body is given either as a JSON string or as an IHttpContent that pairs a content
 * type with its text; JsonHttpContent is the JSON implementation.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using SystemProxySettings = DorlaTor.Core.SystemProxy.ProxySettings;

namespace DorlaTor.Core.WebApiInterface
{
    public interface IHttpClient
    {
        SystemProxySettings SystemProxySettings { get; }

        bool PrependUrlV1Path { get; }

        Task<string> GetAsync(string url, Dictionary<string, string> headers, int? timeoutInMs = null, CancellationToken token = default(CancellationToken));
        Task<T> GetAsync<T>(string url, Dictionary<string, string> headers, int? timeoutInMs = null, CancellationToken token = default(CancellationToken));
        Task<string> PostAsync(string url, string jsonData, Dictionary<string, string> headers, int? timeoutInMs = null, CancellationToken token = default(CancellationToken));
        Task<T> PostAsync<T>(string url, string jsonData, Dictionary<string, string> headers, int? timeoutInMs = null, CancellationToken token = default(CancellationToken));
        Task<string> PostAsync(string url, IHttpContent content, Dictionary<string, string> headers, int? timeoutInMs = null, CancellationToken token = default(CancellationToken));
        Task<T> PostAsync<T>(string url, IHttpContent content, Dictionary<string, string> headers, int? timeoutInMs = null, CancellationToken token = default(CancellationToken));
    }

    public interface IHttpContent
    {
        string ContentType { get; }
        string GetContent();
    }

    public class JsonHttpContent : IHttpContent
    {
        readonly string json;

        public JsonHttpContent(object obj)
        {
            // Serialization happens once, at construction, so later changes to obj are not
            // reflected; a null obj yields null content rather than the JSON text null.
            json = obj == null ? null : JsonConvert.SerializeObject(obj);
        }

        public string ContentType => "application/json";

        public string GetContent()
        {
            return json;
        }
    }
}
