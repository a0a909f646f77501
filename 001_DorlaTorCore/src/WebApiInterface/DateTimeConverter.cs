/*
 * Json.NET converter for nullable DateTime values that accepts either a JSON date token or an
 * object shaped like WebApiDateTime, and writes values with default serialization.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DorlaTor.Core.WebApiInterface
{
    /// <summary>
    /// Converter to handle backend api datetime format.
    /// </summary>
    internal class DateTimeConverter : JsonConverter
    {
        public override bool CanWrite => true;

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            JToken t = JToken.FromObject(value);
            t.WriteTo(writer);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Date)
            {
                return (DateTime)reader.Value;
            }

            DateTime? dt = null;

            // The object form is handled only when reading from a JTokenReader, and any other
            // token or reader returns null.
            if (reader is JTokenReader jtokenReader && reader.TokenType == JsonToken.StartObject)
            {
                dt = (DateTime)jtokenReader.CurrentToken.ToObject<WebApiDateTime>();
                // Skip moves past the whole object so the serializer continues with the next
                // property.
                reader.Skip();
            }

            return dt;
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(DateTime?);
        }
    }
}
