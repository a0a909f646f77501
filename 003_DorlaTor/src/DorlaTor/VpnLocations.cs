using System.Collections.Generic;
using System.Linq;
using DorlaTor.Core.WebApiInterface;

namespace DorlaTor
{
	/// <summary>
	/// The VPN locations of the signed-in user, in the groups the web API sends: public, private
	/// and recommended, and the nearest one.
	/// </summary>
	public class VpnLocations
	{
		public VpnLocations(IAppConfig appConfig, IVpnConfigs configs, GeoIpInfo geoIpInfo)
		{
			Public = (configs.Public ?? new List<IVpnConfig>()).Select(c => new Location(c)).ToList();
			Private = (configs.Private ?? new HashSet<IVpnConfig>()).Select(c => new Location(c)).ToList();
			Recommended = (configs.Recommended ?? new HashSet<IVpnConfig>()).Select(c => new Location(c)).ToList();
			Nearest = configs.Nearest == null ? null : new Location(configs.Nearest);
		}

		public List<Location> Public { get; }

		public List<Location> Private { get; }

		public List<Location> Recommended { get; }

		public Location Nearest { get; }
	}
}
