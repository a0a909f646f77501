/*
 * Converts a DateTime to seconds, with fractions, since the Unix epoch.
 */
namespace DorlaTor.Core.Extensions
{
	public static class UnixDateTimeExtension
	{
		public static double ToUnixDateTime(this DateTime dt)
		{
			return (dt - UnixDateTimeConverter.UnixEpoch).TotalSeconds;
		}
	}
}
