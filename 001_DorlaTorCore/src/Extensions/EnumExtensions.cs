/*
 * Checks whether a value equals any of several candidates using Equals. The two- and
 * three-argument overloads take no params array, and only the params overload restricts TEnum to
 * Enum.
 */
namespace DorlaTor.Core.Extensions
{
	public static class EnumExtensions
	{
		public static bool IsAnyOf<TEnum>(this TEnum thisEnum, TEnum other1, TEnum other2)
		{
			return thisEnum.Equals(other1) || thisEnum.Equals(other2);
		}

		public static bool IsAnyOf<TEnum>(this TEnum thisEnum, TEnum other1, TEnum other2, TEnum other3)
		{
			return thisEnum.Equals(other1) || thisEnum.Equals(other2) || thisEnum.Equals(other3);
		}

		public static bool IsAnyOf<TEnum>(this TEnum thisEnum, params TEnum[] enums)
			where TEnum : Enum
		{
			return enums.Any(e => e.Equals(thisEnum));
		}
	}
}
