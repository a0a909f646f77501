using System.Text;

namespace DorlaTor.Core.Extensions
{
	public static class StringExtensions
	{
		public static string RemoveNonAsciiSymbols(this string str)
		{
			// FormD splits accented letters into a base letter and a combining mark, so "é"
			// becomes "e". Every byte of a multi-byte character is at least 128, so the whole
			// character is dropped, and DEL (127) goes too.
			str = str.Normalize(NormalizationForm.FormD);
			var bytes = Encoding.UTF8.GetBytes(str).Where(x => x < 127).ToArray();
			return Encoding.UTF8.GetString(bytes);
		}

		public static string DropStart(this string str, string subStr, StringComparison comparisonType = StringComparison.OrdinalIgnoreCase)
		{
			// By default case is ignored.
			if (str.StartsWith(subStr, comparisonType))
			{
				return str.Remove(0, subStr.Length);
			}

			return str;
		}

		public static string DropStart(this string str, IEnumerable<string> subStrs, bool removeFirstOnly = true, StringComparison comparisonType = StringComparison.OrdinalIgnoreCase)
		{
			// Count() enumerates the sequence once before it is iterated again.
			if (subStrs.Count() == 0)
			{
				return str;
			}

			if (!removeFirstOnly)
			{
				var result = str;

				// Prefixes apply in list order, each to the result of the previous one. For "abc",
				// ["a","b"] gives "c" but ["b","a"] gives "bc".
				foreach (var subStr in subStrs)
				{
					if (result.StartsWith(subStr, comparisonType))
					{
						result = result.Remove(0, subStr.Length);
					}
				}

				return result;
			}
			else
			{
				foreach (var subStr in subStrs)
				{
					// Only the first matching prefix in list order is removed.
					if (str.StartsWith(subStr, comparisonType))
					{
						return str.Remove(0, subStr.Length);
					}
				}
			}
			return str;
		}

		/// <summary>
		/// Combines 2 arrays
		/// </summary>
		/// <param name="skipDuplicates">Removes duplicate values from the combined array result.</param>
		/// <returns>If both arrays are not null, the combination of the 2 is returned, with duplicate removed by default. If one of the arrays is null/empty, then the other one is returned. If both are <c>null</c> or empty, <c>null</c> is returned.</returns>
		public static string[] MergeWith(this string[] array1, string[] array2, bool skipDuplicates = true)
		{
			// The non-empty input array is returned as is, not copied.
			if (!array1.IsNullOrEmpty() && array2.IsNullOrEmpty())
			{
				return array1;
			}

			if (array1.IsNullOrEmpty() && !array2.IsNullOrEmpty())
			{
				return array2;
			}

			if (array1.IsNullOrEmpty() && array2.IsNullOrEmpty())
			{
				return null;
			}

			var merged = new List<string>();
			merged.AddRange(array1);
			merged.AddRange(array2);
			// Distinct keeps first occurrences, so array1's order comes first; comparison is
			// ordinal and case-sensitive.
			var res = skipDuplicates ? merged.Distinct() : merged;

			return res.ToArray();
		}


		/// <summary>
		/// string.Replace with a comparison, which the .NET Framework lacks.
		/// </summary>
		public static string Replace(this string str, string oldValue, string newValue, StringComparison comparisonType)
		{
			var sb = new StringBuilder();
			int start = 0, index;
			while ((index = str.IndexOf(oldValue, start, comparisonType)) >= 0)
			{
				sb.Append(str, start, index - start).Append(newValue);
				start = index + oldValue.Length;
			}
			return sb.Append(str, start, str.Length - start).ToString();
		}
	}
}
