/*
 * Deserializes JSON into T with type-name handling turned off, so "$type" metadata cannot choose
 * the type. It throws ArgumentException when the result is null, for example on the JSON text
 * "null". The message quotes the whole input.
 */
using System;
using Newtonsoft.Json;

namespace DorlaTor.Core.Misc
{
    public static class JsonHelper
    {
        public static T DeserializeAndVerify<T>(string obj)
        {
            var res = JsonConvert.DeserializeObject<T>(obj, new JsonSerializerSettings(){TypeNameHandling = TypeNameHandling.None});

            if (res == null)
            {
                throw new ArgumentException($"Error deserializing string '{obj}' to type {typeof(T)}");
            }

            return res;
        }
    }
}
