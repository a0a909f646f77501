namespace DorlaTor.Core.Extensions
{
	public static class CollectionExtensions
	{
		/// <summary>
		/// Determines whether the collection is null or empty.
		/// </summary>
		/// <param name="collection">The collection to check.</param>
		/// <returns>True if the collection is null or empty, false otherwise.</returns>
		public static bool IsNullOrEmpty<T>(this IEnumerable<T> collection)
		{
			// Any() starts enumerating, so a sequence that can only be read once loses what it has
			// already yielded.
			return collection == null || !collection.Any();
		}

		/// <summary>
		/// For arrays this overload is chosen, and it checks Length without enumerating.
		/// </summary>
		public static bool IsNullOrEmpty<T>(this T[] array)
		{
			return array == null || array.Length == 0;
		}
	}
}
