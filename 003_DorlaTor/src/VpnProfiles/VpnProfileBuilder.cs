/*
 * Turns the given VPN configs into a list of locations, one per config, in their order. Each
 * location gets IKEv2, L2TP and PPTP settings that share the same credentials. It also gets
 * OpenVPN settings pointing to a file holding the config's OpenVPN text. The looked-up country
 * code picks the suffix for L2TP and PPTP hosts, while IKEv2 uses appConfig's own suffix whatever
 * the country. The time-zone region sets the recommended flag.
 */
using Locations;
using DorlaTor;
using DorlaTor.Core.ParseApi;
using DorlaTor.RasVPN;
using Startup;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Text;

namespace VpnProfiles
{
	public class VpnProfileBuilder
	{
		private List<VpnLocation> locations;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public List<VpnLocation> GetLocations()
		{
			return locations;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void SetLocations(List<VpnLocation> value)
		{
			locations = value;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public VpnProfileBuilder(AppConfig appConfig, VpnConfigs vpnConfigs, GeoIpInfo geoIpInfo, string username, string password)
		{
			SetLocations(new List<VpnLocation>());
			string domainSuffix = appConfig.GetDomainNameSuffix(geoIpInfo.CountryCode);
			string configDirectory = SingleInstanceApplication.GetLocalDataFilePath(Strings.Get(1194));
			// Created up front because File.WriteAllText below fails when the folder is missing;
			// an existing file with the same name is overwritten.
			Directory.CreateDirectory(configDirectory);
			VpnLocation location = null;
			foreach (VpnConfig config in vpnConfigs.Configs)
			{
				VpnLocation newLocation = new VpnLocation();
				newLocation.SetId(config.ObjectId);
				newLocation.Name = config.Name;
				newLocation.SetIsRecommended(config.IsRecommendedIn(geoIpInfo.GetRegion()));
				newLocation.FlagImage = config.Flag.Url;
				newLocation.SetMapFlagId(config.MapFlagPtr.ObjectId);
				newLocation.SetIkev2Config(new RasVPNConfig(username, password)
				{
					LocationName = config.Name,
					Name = config.Name + Strings.Get(1218),
					Address = config.DnsPrefix + Strings.Get(28) + appConfig.IKEv2DomainNameSuffix
				});
				newLocation.SetL2tpConfig(new RasVPNConfig(username, password)
				{
					LocationName = config.Name,
					Name = config.Name + Strings.Get(1234),
					Address = config.DnsPrefix + Strings.Get(28) + domainSuffix,
					L2tpSec = config.L2tpSharedKey,
					Country = geoIpInfo.CountryCode
				});
				newLocation.SetPptpConfig(new RasVPNConfig(username, password)
				{
					LocationName = config.Name,
					Name = config.Name + Strings.Get(1248),
					Address = config.DnsPrefix + Strings.Get(28) + domainSuffix,
					Country = geoIpInfo.CountryCode
				});
				newLocation.SetOpenVpnConfig(new OpenVPNConfig(username, password));
				location = newLocation;
				// Two locations whose names map to the same file name share one file, and the
				// later config's text wins.
				string configPath = Path.Combine(configDirectory, ToFileName(location.Name) + Strings.Get(1262));
				File.WriteAllText(configPath, config.OpenVpnConfig);
				location.GetOpenVpnConfig().ConfFile = configPath;
				GetLocations().Add(location);
			}
		}

		private static string ToFileName(string name)
		{
			char[] chars = (name ?? string.Empty).ToCharArray();
			char[] invalid = Path.GetInvalidFileNameChars();
			// Replaces each invalid file-name character with an underscore and keeps the length,
			// so "US: East" becomes "US_ East"; a null name gives an empty string.
			for (int i = 0; i < chars.Length; i++)
			{
				if (System.Array.IndexOf(invalid, chars[i]) >= 0)
				{
					chars[i] = '_';
				}
			}
			return new string(chars);
		}
	}
}
