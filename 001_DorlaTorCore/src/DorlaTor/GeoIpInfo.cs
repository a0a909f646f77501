/*
 * Holds the result of an IP lookup. Newtonsoft.Json fills the country code, country name and time
 * zone from the keys country_code, country_name and time_zone. Ip has no JsonProperty attribute,
 * so it binds by its property name. GetRegion derives a region from the time zone.
 */
using Newtonsoft.Json;
using System;
using System.Runtime.CompilerServices;

namespace DorlaTor
{
	public class GeoIpInfo
	{
		private string cd;

		private string ce;

		private string cf;

		private string cg;

		public string Ip
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return cd;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				cd = value;
			}
		}

		[JsonProperty("country_code")]
		public string CountryCode
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return ce;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				ce = value;
			}
		}

		[JsonProperty("country_name")]
		public string CountryName
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return cf;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				cf = value;
			}
		}

		[JsonProperty("time_zone")]
		public string TimeZone
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return cg;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				cg = value;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public string GetRegion()
		{
			if (TimeZone == null)
			{
				return string.Empty;
			}
			// Keeps the text before the first slash, so "Europe/Berlin" gives "Europe". A zone
			// with no slash comes back whole, and a null zone gives an empty string.
			return TimeZone.Split('/')[0];
		}
	}
}
