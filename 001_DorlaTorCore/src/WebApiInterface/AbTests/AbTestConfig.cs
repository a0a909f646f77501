/*
 * Reads an A/B test definition from JSON and picks one of its variants at random. The converter
 * accepts either an object or a string that holds the object's JSON. It reads "revision" as an
 * integer and treats every other property as a variant name mapped to its value.
 * ProtocolsOrderAbTestConfig is one concrete test, carrying its event name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DorlaTor.Core.Ipc.Model;

namespace DorlaTor.Core.WebApiInterface.AbTests
{
    public abstract class AbTestConfig
    {
        #region JSON Deserialization

        public class AbTestConfigJsonConverter : JsonConverter
        {
            private static readonly Random random = new Random();

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
                JsonSerializer serializer)
            {
                // A string token is parsed a second time, so doubly encoded JSON yields the same
                // object.
                JToken json = serializer.Deserialize<JToken>(reader);
                if (json.Type == JTokenType.String)
                {
                    string value = json.Value<string>();
                    json = serializer.Deserialize<JToken>(new JsonTextReader(new System.IO.StringReader(value)));
                }
                
                // objectType must be a concrete subclass with a parameterless constructor.
                AbTestConfig result = (AbTestConfig) Activator.CreateInstance(objectType);
                Dictionary<string, string> configValues = new Dictionary<string, string>();
                foreach (JToken child in json.Children())
                {
                    if (child.Path == "revision")
                    {
                        result.Revision = child.First.Value<int>();
                    }
                    else
                    {
                        configValues[child.Path] = child.First.Value<string>();
                    }
                }

                string[] variants = configValues.Keys.ToArray();
                if (variants.Length > 0)
                {
                    // Example: {"revision":3,"a":"x","b":"y"} gives Revision 3 and variants [a,
                    // b]; if Next(2) returns 1, TestId becomes "b" and SelectedItem becomes "y".
                    int i = random.Next(variants.Length);
                    result.TestId = variants[i];
                    result.SelectedItem = configValues[result.TestId];
                }
                else
                {
                    // With no variants, TestId stays null and SelectedItem is empty.
                    result.SelectedItem = string.Empty;
                }
                return result;
            }

            public override bool CanConvert(Type objectType)
            {
                return typeof(AbTestConfig).IsAssignableFrom(objectType);
            }
        }

        #endregion

        // properties:

        public string TestId { get; private set; }

        public string SelectedItem { get; private set; }

        public int Revision { get; private set; }
    }

    #region A/B Test Configs

    public class ProtocolsOrderAbTestConfig : AbTestConfig
    {
        public string EventName => "abtest_protocolsOrder";
    }

    #endregion
}
