/*
 * Holds application settings bound from JSON keys through JsonProperty attributes. It also picks
 * per-country domains from two properties that hold JSON text. Current is a shared instance that
 * only this assembly can assign. The protocol-order A/B test is bound through its custom
 * converter, so a variant is picked while the config is deserialized.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DorlaTor.Core.ParseApi.AbTests;

namespace DorlaTor.Core.ParseApi
{
	public class AppConfig
	{
		[JsonProperty("footerIcon")]
		public ParseFile FooterIcon { get; set; }

		[JsonProperty("footerLinkedText")]
		public string FooterText { get; set; }

		[JsonProperty("footerLink")]
		public string FooterUrl { get; set; }

		[JsonProperty("latestWinVersion")]
		public string LatestVersion { get; set; }

		[JsonProperty("latestWinVersionDownloadLink")]
		public string LatestVersionDownloadLink { get; set; }

		/// <summary>
		/// The property values in DomainNameSuffixes are searched for the country code, and the
		/// name of the matching property is the suffix returned.
		/// </summary>
		public string GetDomainNameSuffix(string countryCode)
		{
			var json = JToken.Parse(DomainNameSuffixes);
			// With no match, the first property is used. If the JSON has no properties at all,
			// First throws.
			var property = GetPropertyWithCountryCodeInValue(json, countryCode) ?? json.OfType<JProperty>().First();
			return property.Name;
		}

		public string GetDomain(string countryCode)
		{
			var json = JToken.Parse(DomainNames);
			var property = GetPropertyWithCountryCodeInValue(json, countryCode) ?? json.OfType<JProperty>().First();
			return property.Name;
		}

		/// <summary>
		/// The match is a case-insensitive substring test. For example, with
		/// {"a.com":"de,fr","b.com":"US"}, the code "us" returns "b.com". A value such as "AUS"
		/// would match "us" as well.
		/// </summary>
		JProperty GetPropertyWithCountryCodeInValue(JToken target, string countryCode)
		{
			return target.Children()
				.OfType<JProperty>()
				.FirstOrDefault(c => c.Value.Value<string>().IndexOf(countryCode, StringComparison.OrdinalIgnoreCase) >= 0);
		}

		[JsonProperty("mirrorDomainCountries")]
		public string[] MirrorDomainCountries { get; set; }

		[JsonProperty("publicIPInfoUrl")]
		public Uri PublicIPInfoUrl { get; set; }

		[JsonProperty("vpnConfigsUpdatedAt")]
		public ParseDateTime VpnConfigsUpdatedAt { get; set; }

		public static AppConfig Current { get; internal set; }

		[JsonProperty("rejectInAppFreeTrialSignUp")]
		public bool IsFreeTrialSignupDisabled { get; set; }

		[JsonProperty("linkFreeTrialSignup")]
		public string FreeTrialSignupUrl { get; set; }

		[JsonProperty("authorizeForFreeTrialLink_v2")]
		public string FreeTrialAuthorizationUrl { get; set; }

		[JsonProperty("freeTrialLengthInHours")]
		public int FreeTrialLengthInHours { get; set; }

		[JsonProperty("expirationCheckIntervalMin")]
		public int TrialExpirationCheckIntervalMin { get; set; }

		/// <summary>
		/// This property is private, yet Json.NET still fills it because of the attribute. It is
		/// read only through GetDomain.
		/// </summary>
		[JsonProperty("domainNames")]
		string DomainNames { get; set; }

		/// <summary>
		/// Json.NET fills this private property through its attribute, and it is read only by
		/// GetDomainNameSuffix.
		/// </summary>
		[JsonProperty("vpnServersDomainSuffix")]
		string DomainNameSuffixes { get; set; }

		[JsonProperty("footerGiftActionText")]
		public string InviteFriendsStrongText { get; set; }

		[JsonProperty("footerGiftText")]
		public string InviteFriendsText { get; set; }

		[JsonProperty("inviteFriendsLink")]
		public string InviteFriendsUrl { get; set; }

		[JsonProperty("myAccountLink")]
		public string MyAccountUrl { get; set; }

		[JsonProperty("viewInvoicesLink")]
		public string InvoicesUrl { get; set; }

		[JsonProperty("supportTicketLink")]
		public string SupportTicketUrl { get; set; }

		[JsonProperty("failureSupportRequestLink")]
		public string SupportUrl { get; set; }

		[JsonProperty("ikev2VPNServerSuffix")]
		public string IKEv2DomainNameSuffix { get; set; }

		/// <summary>
		/// Because the converter picks a variant at random, parsing the same config twice may
		/// select different protocol orders.
		/// </summary>
		[JsonProperty("abTestConfig_protocolsOrder"), JsonConverter(typeof(AbTestConfig.AbTestConfigJsonConverter))]
		public ProtocolsOrderAbTestConfig ProtocolsFailoverOrder { get; set; }

		[JsonProperty("upgradeLink")]
		public string UpgradeUrl { get; set; }

		[JsonProperty("urlPricingPage")]
		public string PricingPageUrl { get; set; }

		[JsonProperty("linkTermsOfUse")]
		public string TermsOfUseUrl { get; set; }

		[JsonProperty("ipv6reachabilityUrl")]
		public string Ip6CheckUrl { get; set; }

		[JsonProperty("analyticsBaseLink")]
		public string AnalyticsBaseUrl { get; set; }

		[JsonProperty("probeUrl")]
		public string WifiProbeUrl { get; set; }

		[JsonProperty("DNSResolver")]
		public string DnsServerIp { get; set; }

		[JsonProperty("killswitchDefaultOption")]
		public bool NetworkKillSwitchEnabledDefault { get; set; }
	}
}
