/*
 * Serializes an object to JSON once, at construction, and returns that text as an application/json
 * body. A null object becomes "{}".
 */
using Newtonsoft.Json;

namespace DorlaTor.Core.ParseApi
{
    public class JsonHttpContent : IHttpContent
    {
        readonly string json;

        public JsonHttpContent(object obj)
        {
            json = obj != null ? JsonConvert.SerializeObject(obj) : "{}";
        }

        public string ContentType
        {
            get { return "application/json"; }
        }

        public string GetContent()
        {
            return json;
        }
    }
}
