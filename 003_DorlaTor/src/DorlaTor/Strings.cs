namespace Text
{
	/// <summary>
	/// The client's hidden strings, looked up by number. Their texts are not in the source and are
	/// not decoded here: a lookup gives the number itself as text.
	/// </summary>
	public static class Strings
	{
		public static string Get(int id)
		{
			return id.ToString(System.Globalization.CultureInfo.InvariantCulture);
		}
	}
}
