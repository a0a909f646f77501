/*
 * Reads an A/B test definition from JSON and picks one of its variants at random. The converter
 * accepts either a JSON object or a string that holds JSON. It copies the "revision" entry into
 * Revision and treats every other top-level property as a test id mapped to its variant text. One
 * id is chosen with equal odds, and its value becomes SelectedItem.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DorlaTor.Core.ParseApi.AbTests
{
	public abstract class AbTestConfig
	{
		protected AbTestConfig()
		{ }

		public string TestId { get; private set; }
		public string SelectedItem { get; private set; }
		public int Revision { get; private set; }

		public class AbTestConfigJsonConverter : JsonConverter
		{
			static readonly Random random = new Random();

			public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
			{
			}

			public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
			{
				JToken array = serializer.Deserialize<JToken>(reader);
				// A string token means the config arrived as serialized JSON text, so it is parsed
				// a second time.
				if (array.Type == JTokenType.String)
				{
					//nested json
					array = serializer.Deserialize<JToken>(new JsonTextReader(new System.IO.StringReader(array.Value<string>())));
				}
				var result = (AbTestConfig)Activator.CreateInstance(objectType);

				var keyValues = new Dictionary<string, string>();
				foreach (var item in array.Children())
				{
					// For top-level properties, Path is the property name. For example,
					// {"revision":3,"a":"x","b":"y"} gives Revision 3 and the candidates a and b.
					if (item.Path == "revision")
					{
						result.Revision = item.First.Value<int>();
					}
					else
					{
						keyValues[item.Path] = item.First.Value<string>();
					}
				}

				var keys = keyValues.Keys.ToArray();
				// With no candidates, TestId stays null and SelectedItem is empty, so callers can
				// still split it.
				if (keys.Length > 0)
				{
					// Next(keys.Length) returns 0 to Length-1. With two keys, each has a
					// one-in-two chance.
					int index = random.Next(keys.Length);
					result.TestId = keys[index];
					result.SelectedItem = keyValues[result.TestId];
				}
				else
				{
					//the AB test was not defined at all.
					result.SelectedItem = string.Empty;
				}

				return result;
			}

			public override bool CanConvert(Type objectType)
			{
				return typeof(AbTestConfig).IsAssignableFrom(objectType);
			}
		}
	}
}
