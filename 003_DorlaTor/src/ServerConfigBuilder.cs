/*
 * Turns VPN location configs into VpnServerEntry objects, one per config in input order, which
 * GetConfigs returns once the constructor has finished. For each location it builds three
 * RasVPNConfig variants with the same credentials, plus an OpenVPNConfig. It also writes the
 * location's OpenVPN text to a .ovpn file under the app data folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using App.Startup;
using DorlaTor;
using DorlaTor.Core.ParseApi;
using DorlaTor.RasVPN;

public class ServerConfigBuilder
{
	private List<VpnServerEntry> configs;

	[MethodImpl(MethodImplOptions.NoInlining)]
	[CompilerGenerated]
	public List<VpnServerEntry> GetConfigs()
	{
		return configs;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	[CompilerGenerated]
	private void SetConfigs(List<VpnServerEntry> value)
	{
		configs = value;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public ServerConfigBuilder(AppConfig appConfig, VpnConfigs vpnConfigs, GeoIpInfo geoIpInfo, string userName, string password)
	{
		SetConfigs(new List<VpnServerEntry>());
		// The suffix depends on the caller's country code and is looked up once for all locations.
		// The config named with " OpenVPN + SSTP" uses IKEv2DomainNameSuffix instead.
		string domainSuffix = appConfig.GetDomainNameSuffix(geoIpInfo.CountryCode);
		string confDir = SingleInstanceApp.GetAppDataFilePath("var/tmp/conf/");
		// CreateDirectory does nothing if the folder already exists, so repeated builds reuse it.
		Directory.CreateDirectory(confDir);
		foreach (VpnConfig s in vpnConfigs.Configs)
		{
			VpnServerEntry bi = new VpnServerEntry();
			bi.q2lE0nh1m6(s.ObjectId);
			bi.Name = s.Name;
			bi.W7aEi1y8Ny(s.IsRecommendedIn(geoIpInfo.GetRegion()));
			bi.FlagImage = s.Flag.Url;
			bi.raLE1MnXXT(s.MapFlagPtr.ObjectId);
			bi.gckES9V5Nu(new RasVPNConfig(userName, password)
			{
				LocationName = s.Name,
				Name = s.Name + " OpenVPN + SSTP",
				Address = s.DnsPrefix + "." + appConfig.IKEv2DomainNameSuffix,
			});
			bi.rHDECtmol1(new RasVPNConfig(userName, password)
			{
				LocationName = s.Name,
				Name = s.Name + " IKEv2",
				Address = s.DnsPrefix + "." + domainSuffix,
				L2tpSec = s.L2tpSharedKey,
				Country = geoIpInfo.CountryCode,
			});
			bi.K09E7M8BtP(new RasVPNConfig(userName, password)
			{
				LocationName = s.Name,
				Name = s.Name + " L2TP",
				Address = s.DnsPrefix + "." + domainSuffix,
				Country = geoIpInfo.CountryCode,
			});
			bi.BFFEcAtySW(new OpenVPNConfig(userName, password));
			VpnServerEntry t = bi;
			// The file is named after the entry, so a location "Paris" gives "Paris.ovpn".
			// WriteAllText replaces any earlier file of that name.
			string @as = Path.Combine(confDir, (t.Name) + ".ovpn");
			File.WriteAllText(@as, s.OpenVpnConfig);
			t.td7EhEb6PS().ConfFile = @as;
			GetConfigs().Add(t);
		}
	}
}
