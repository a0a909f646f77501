/*
 * Masks the values of named INI properties. The text is first parsed with the configuration INI
 * provider to find which of the listed names actually occur. Then each raw line whose key matches
 * has its value replaced by " ***". Matching ignores case and section, and text with no matching
 * property comes back unchanged.
 */
using Microsoft.Extensions.Configuration;
using System.Text;

namespace DorlaTor.Core.Extensions
{
	public static class IniExtensions
	{
		public static string StripIniProperties(this string iniText, IEnumerable<string> propertiesToRemove)
		{
			using (var iniStream = new MemoryStream(Encoding.UTF8.GetBytes(iniText)))
			{
				var propertySet = new ConfigurationBuilder()
					.AddIniStream(iniStream)
					.Build()
					.AsEnumerable()
					.Where(kvp => kvp.Value != null && !string.IsNullOrEmpty(kvp.Key))
					.Select(kvp =>
					{
						// Configuration keys are section-qualified, as in "Section:Key", so only
						// the part after the last colon is compared with the names to remove.
						int colonIndex = kvp.Key.LastIndexOf(':');
						if (colonIndex < 0)
						{
							return kvp.Key;
						}
						return colonIndex < kvp.Key.Length - 1
							? kvp.Key[(colonIndex + 1)..]
							: string.Empty;
					})
					.Where(key => !string.IsNullOrEmpty(key) && propertiesToRemove.Contains(key, StringComparer.InvariantCultureIgnoreCase))
					.ToHashSet(StringComparer.InvariantCultureIgnoreCase);

				if (propertySet.Count==0)
				{
					return iniText;
				}

				string newLine = iniText.Contains("\r\n") ? "\r\n" : "\n";
				var lines = iniText.Split(["\r\n", "\r", "\n"], StringSplitOptions.None);

				for (int i=0; i < lines.Length; i++)
				{
					int eqIndex = lines[i].IndexOf('=');
					if (eqIndex < 0)
					{
						continue;
					}
					string key = lines[i].Substring(0, eqIndex).Trim();
					if (propertySet.Contains(key))
					{
						// Everything up to and including '=' is kept, so "Password = secret"
						// becomes "Password = ***".
						lines[i] = lines[i].Substring(0, eqIndex + 1) + " ***";
					}
				}

				return string.Join(newLine, lines);
			}
		}
	}
}
