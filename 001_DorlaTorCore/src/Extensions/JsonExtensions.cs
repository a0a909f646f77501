/*
 * Replaces with "***" the value of each JSON property whose name is in the list, ignoring case,
 * descending into nested objects and into objects held directly in arrays. Text that does not
 * parse as a JSON object, including a top-level array, is returned as is; anything else is
 * re-serialized without indentation.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DorlaTor.Core.Extensions
{
	public static class JsonExtensions
	{
		public static string StripJsonProperties(
			this string jsonText,
			IEnumerable<string> propertiesToRemove)
		{
			void ProcessJObject(JObject jObject)
			{
				foreach (var prop in jObject.Properties().ToList())
				{
					if (propertiesToRemove.Contains(prop.Name, StringComparer.InvariantCultureIgnoreCase))
					{
						prop.Value = "***";
					}
					else if (prop.Value is JObject)
					{
						ProcessJObject(prop.Value as JObject);
					}
					else if (prop.Value is JArray)
					{
						ProcessJArray(prop.Value as JArray);
					}
				}
			}

			void ProcessJArray(JArray jArray)
			{
				foreach (var item in jArray)
				{
					if (item is JObject)
					{
						ProcessJObject(item as JObject);
					}
				}
			}

			JObject jObj = null;
			try
			{
				jObj = JObject.Parse(jsonText);
			}
			catch (JsonReaderException)
			{
				return jsonText;
			}

			ProcessJObject(jObj);

			return jObj.ToString(Formatting.None);
		}
	}
}
