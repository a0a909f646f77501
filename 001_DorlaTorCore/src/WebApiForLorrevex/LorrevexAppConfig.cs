using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Runtime.Serialization;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Core.ParseApi.AbTests;

namespace DorlaTor.Core.WebApiForLorrevex
{
	/// <summary>
	/// Filled by Json.NET from the downloaded settings. Each JsonProperty name must match the key
	/// sent by the web service.
	/// </summary>
	public class LorrevexAppConfig : IAppConfig
	{
		/// <summary>
		/// The latest version of the application available on the public APIs. This parameter is used to automatically suggest to the user to upgrade to the latest public version of the softwarecl
		/// </summary>
		[JsonProperty("b_latest_win_ver")]
		public string LatestVersion{get;set;}

		/// <summary>
		/// As a fail-safe, automated version checks might suggest to the user to download the installer directly from an official server when this property is defined and it detects that a new version of the software is available.
		/// </summary>
		[JsonProperty("b_link_win_download")]
		public string LatestVersionDownloadLink{get;set;}

        [JsonProperty("mirrorDomainCountries")]
		public string[] MirrorDomainCountries { get; set; }

		[JsonProperty("publicIPInfoUrl")]
		public Uri PublicIPInfoUrl{get;set;}

		/// <summary>
		/// The timestamp of the last VPN servers configs inserted into the Ras Phonebook. Ignored if set to 0.
		/// The Ras Phonebook entries are replaced on Software startup if they are older than the date provided in the file.
		/// </summary>
		[JsonProperty("vpnConfigsUpdatedAt")]
		[JsonConverter(typeof(DateTimeConverter))]
		public DateTime? VpnConfigsUpdatedAt{get;set;}

		/// <summary>
		/// Normally the Free Trial sign up occurs in the browser for most flows all over the software. However, there are certain entry points where the sign up form occurs in-app (desktop, phone, showcase format) and cannot be redirected as such.
		/// </summary>
		[JsonProperty("rejectInAppFreeTrialSignUp")]
		public bool IsFreeTrialSignupDisabled{get;set;}

		[JsonProperty("expirationCheckIntervalMin")]
		public int TrialExpirationCheckIntervalMin{get;set;}

		[JsonProperty("smartWidgetCheckIntervalMin")]
		public int SmartWidgetCheckIntervalMin{get;set;}

		[JsonProperty("smartWidgetCheckIntervalRandomized")]
		public bool SmartWidgetCheckIntervalRandomized{get;set;}

		/// <summary>
		/// Json.NET fills private properties marked with JsonProperty. Holds JSON object text whose
		/// property names are domains and whose string values list country codes. It is parsed
		/// again on every GetDomain call.
		/// </summary>
		[JsonProperty("domainNames")]
		private string DomainNames { get; set; }

		/// <summary>
		/// Same layout as DomainNames: property names are suffixes and values list country codes.
		/// Read only by GetDomainNameSuffix.
		/// </summary>
		[JsonProperty("vpnServersDomainSuffix")]
		private string DomainNameSuffixes { get; set; }

		[JsonProperty("myAccountLink")]
		public string MyAccountUrl{get;set;}

		[JsonProperty("supportTicketLink")]
		public string SupportTicketUrl{get;set;}

		[JsonProperty("b_link_support_request")]
		public string SupportUrl{get;set;}

		[JsonProperty("ikev2VPNServerSuffix")]
		public string IKEv2DomainNameSuffix{get;set;}

		/// <summary>
		/// This parameter defines the specific order of the VPN protocols for each platform. The first protocol in the array is considered the default protocol and in most cases the first one is also attempted to connect. However, the logic is user-configured and a protocol might be defined as default if the user needs it to be. The second protocol in the array will be attempted when the first one fails, etc.
		/// </summary>
		[JsonProperty("abTestConfig_protocolsOrder")]
		[JsonConverter(typeof(AbTestConfig.AbTestConfigJsonConverter))]
		public ProtocolsOrderAbTestConfig ProtocolsFailoverOrder{get;set;}

		[JsonProperty("upgradeLink")]
		public string UpgradeUrl{get;set;}

		[JsonProperty("urlPricingPage")]
		public string PricingPageUrl{get;set;}

		/// <summary>
		/// The link to the terms of service page on the Client Area, with some parameters appended in it. Required in the context of the legal terms of service in EU that require us to serve special forms only to some countries.
		/// </summary>
		[JsonProperty("b_link_tos")]
		public string TermsOfUseUrl{get;set;}

		[JsonProperty("ipv6reachabilityUrl")]
		public string Ip6CheckUrl{get;set;}

		[JsonProperty("analyticsBaseLink")]
		public string AnalyticsBaseUrl{get;set;}

		[JsonProperty("DNSResolver")]
		[DataMember]
		public string DnsServerIp{get;set;}

		/// <summary>
		/// Determines whether or not the network kill switch is turned-on by default for the user.
		/// </summary>
		[JsonProperty("killswitchDefaultOption")]
		[DataMember]
		public bool NetworkKillSwitchEnabledDefault{get;set;}

		[JsonProperty("b_link_kb")]
		public string KnowledgeBaseUrl{get;set;}

		[JsonProperty("linkWinTroubleshootingGuide")]
		public string TroubleshootingGuideUrl{get;set;}

		/// <summary>
		/// The template used to generate the VPN configs for each of the VPN locations available on the API. The template is compatible with the default setting of OpenVPN upon installation, and must be adjusted with the server location, server port number, and the DNS resolver setting from the API.
		/// </summary>
		[JsonProperty("openvpnTemplate")]
		public string OpenVpnConfigTemplate{get;set;}

		[JsonProperty("j2_openvpnTemplate")]
		public string J2OpenVpnConfigTemplate{get;set;}

		/// <summary>
		/// How often should the Software re-download the Account Info API call, to get fresh data about all available accounts. Minutes.
		/// </summary>
		[JsonProperty("accountRefreshInterval")]
		public int AccountRefreshIntervalMin{get;set;}

		[JsonProperty("b_link_forgot_password")]
		public string ForgotPasswordUrl{get;set;}

		[JsonProperty("b_win_ikev2_network_outage_seconds")]
		public int? IKEv2NetworkOutageSeconds { get; set; }

		/// <summary>
		/// Gets the domainName including the relative suffix.
		/// </summary>
		public string GetDomainNameSuffix(string countryCode)
		{
			// For {"x1":"US,CA","x2":"DE"}, "de" gives "x2", and an unmatched "FR" falls back to
			// the first property, "x1". An object with no properties makes First throw.
			var root = JToken.Parse(DomainNameSuffixes);
			var property = GetPropertyWithCountryCodeInValue(root, countryCode) ??
				 root.OfType<JProperty>().First();

			return property.Name;
		}

		/// <summary>
		/// Shared, so repeated calls do not create generators with the same time-based seed.
		/// </summary>
		static Random random = new Random();

		public int GetSmartWidgetCheckIntervalMs()
		{
			// -1 tells callers the check is disabled. Zero and negative minutes both disable it.
			if (SmartWidgetCheckIntervalMin <= 0)
			{
				return -1;
			}

			// For example, 5 minutes gives 300,000 ms. Values above 35,791 minutes exceed int
			// range.
			int result = SmartWidgetCheckIntervalMin * 60 * 1000;

			if (SmartWidgetCheckIntervalRandomized)
			{
				// Uniform in [0, result/2). For 10 minutes that is 0 to 299,999 ms, and it can be
				// 0.
				result = random.Next(result / 2);
			}

			return result;
		}

		public string GetDomain(string countryCode)
		{
			var root = JToken.Parse(DomainNames);
			var property = GetPropertyWithCountryCodeInValue(root, countryCode) ??
				 root.OfType<JProperty>().First();

			return property.Name;
		}

		JProperty GetPropertyWithCountryCodeInValue(JToken target, string countryCode)
		{
			// Case-insensitive substring match on the value, so "US" also matches a value such as
			// "AUS". The first matching property wins.
			return target.Children()
				.OfType<JProperty>()
				.FirstOrDefault(c => c.Value.Value<string>().IndexOf(countryCode, StringComparison.OrdinalIgnoreCase) >= 0);
		}
	}
}
