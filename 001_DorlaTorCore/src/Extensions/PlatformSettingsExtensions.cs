/*
 * Marks a platform setting so that its client value is enforced, by setting EnforceClientValue to
 * true.
 */
using DorlaTor.Core.WebApiInterface;

namespace DorlaTor.Core.Extensions
{
	public static class PlatformSettingsExtensions
	{
		public static void EnsureEnforced<TValue>(this PlatformSetting<TValue> curVal)
		{
			curVal.EnforceClientValue = true;
		}
	}
}
