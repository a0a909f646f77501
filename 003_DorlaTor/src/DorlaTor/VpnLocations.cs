using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Core.WebApiInterface;

namespace DorlaTor
{
	/// <summary>
	/// The VPN locations of the signed-in user, in the groups the web API sends: public, private
	/// and recommended, and the nearest one; with the servers each location has for each protocol.
	/// </summary>
	public class VpnLocations
	{
		private readonly Dictionary<string, IVpnConfig> configsById = new Dictionary<string, IVpnConfig>();
		private readonly string domainNameSuffix;
		private readonly string ikev2DomainNameSuffix;

		public VpnLocations(IAppConfig appConfig, IVpnConfigs configs, GeoIpInfo geoIpInfo)
		{
			// L2TP, PPTP and OpenVPN servers are named under the suffix for the user's country,
			// IKEv2 servers under their own.
			domainNameSuffix = appConfig.GetDomainNameSuffix(geoIpInfo.CountryCode);
			ikev2DomainNameSuffix = appConfig.IKEv2DomainNameSuffix;

			Public = configs.Public.Select(c => new Location(c)).ToList();
			Private = configs.Private.Select(c => new Location(c)).ToList();
			Recommended = configs.Recommended.Select(c => new Location(c)).ToList();
			Nearest = configs.Nearest == null ? null : new Location(configs.Nearest);
			foreach (var config in configs.AllConfigs())
				configsById[config.Id] = config;
		}

		public List<Location> Public { get; }

		public List<Location> Private { get; }

		public List<Location> Recommended { get; }

		public Location Nearest { get; }

		/// <summary>
		/// The locations to connect to: the public ones, then the private ones.
		/// </summary>
		public IEnumerable<Location> All => Public.Concat(Private);

		public bool IsRecommended(Location location) => Recommended.Any(l => l.Id == location.Id);

		public bool IsPrivate(Location location) => Private.Any(l => l.Id == location.Id);

		/// <summary>
		/// Where the location's flag sits on the map, as shares of the map's width and height.
		/// </summary>
		public PointF? GetFlagPosition(Location location) => configsById[location.Id].FlagPosition;

		/// <summary>
		/// The location's OpenVPN server for the user; the service builds its config file from
		/// the user's cached OpenVPN configs or the app config's template.
		/// </summary>
		public OpenVPNConfig GetOpenVpnConfig(Location location, IWebApiUser user)
		{
			var config = configsById[location.Id];
			return SetServer(new OpenVPNConfig { Username = user.Username }, location, config.DnsPrefix + "." + domainNameSuffix, user);
		}

		/// <summary>
		/// The location's IKEv2, L2TP or PPTP server for the user, named after the location and
		/// the protocol, since the service keeps them apart by name.
		/// </summary>
		public RasVPNConfig GetRasVpnConfig(Location location, ProtocolType protocol, IWebApiUser user)
		{
			var config = configsById[location.Id];
			var address = protocol == ProtocolType.IKEv2
				? config.Ikev2Dns ?? config.DnsPrefix + "." + ikev2DomainNameSuffix
				: config.DnsPrefix + "." + domainNameSuffix;
			var rasConfig = SetServer(new RasVPNConfig(), location, address, user);
			rasConfig.Name = location.Name + " " + protocol;
			rasConfig.L2tpSec = protocol == ProtocolType.L2TP ? config.L2tpSharedKey : null;
			return rasConfig;
		}

		/// <summary>
		/// The locations' own OpenVPN configs by location name, as the service caches them for
		/// the user.
		/// </summary>
		public CachedOpenVpnConfigs GetOpenVpnConfigsToCache(string username, DateTime updatedAt)
		{
			return new CachedOpenVpnConfigs
			{
				Username = username,
				Configs = configsById.Values.GroupBy(c => c.Name).ToDictionary(g => g.Key, g => g.First().OpenVpnConfig),
				UpdatedAt = updatedAt
			};
		}

		private TConfig SetServer<TConfig>(TConfig vpnConfig, Location location, string address, IWebApiUser user) where TConfig : Core.Vpn.VPNConfigBase
		{
			var config = configsById[location.Id];
			vpnConfig.Name = location.Name;
			vpnConfig.NetworkId = location.Id;
			vpnConfig.Address = address;
			vpnConfig.DomainName = address;
			vpnConfig.IsJ2Servers = config.IsJ2Servers;
			vpnConfig.VpnUsername = user.VpnUsername;
			vpnConfig.Password = user.VpnPassword;
			return vpnConfig;
		}
	}
}
