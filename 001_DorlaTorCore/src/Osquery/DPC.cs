/*
 * Defines data classes that Newtonsoft.Json maps to and from JSON through the keys named in their
 * JsonProperty attributes. A profile holds platforms, and each platform holds an array of queries.
 * A result carries a profile id, an overall boolean outcome and optional nested bundle data. Only
 * DpcResult has behaviour: TotalFailedDescription calls IsEmpty first and then walks every query
 * of every bundle to build text. The remaining classes hold row fields, all typed as strings.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;

namespace DorlaTor.Core.Osquery
{
    public class DpcPlatform
    {
        /// <summary>
        /// Has no JsonProperty attribute, so Newtonsoft matches it by the property's own name.
        /// </summary>
        public string Name { get; set; }

        [JsonProperty("Queries")]
        public DpcQuery[] Queries { get; set; }
    }
    public class DpcProfile
    {

        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("runAt")]
        public DpcRunAt RunAt { get; set; }

        /// <summary>
        /// Typed as string rather than bool, so callers must compare the text themselves.
        /// </summary>
        [JsonProperty("allowMobileDevices")]
        public string AllowMobileDevices { get; set; }

        [JsonProperty("platforms")]
        public DpcPlatform[] Platforms { get; set; }
    }

    [Obfuscation(Exclude = true)]
    public class DpcQueryParam
    {
        [JsonProperty("search_field")]
        public string SearchField { get; set; }
        [JsonProperty("value")]

        public string Value { get; set; }
        [JsonProperty("equal_operator")]

        public string EqualOperator { get; set; }

        [JsonProperty("chain_operator")]

        public string ChainOperator { get; set; }
    }

    [Obfuscation(Exclude = true)]
    public class DpcResult
    {
        [JsonProperty("profileId")]
        public string ProfileId { get; set; }

        [JsonProperty("totalResult")]
        public bool TotalResult { get; set; }

        /// <summary>
        /// Left out of serialized JSON when null, and IsEmpty treats a null here as no data.
        /// </summary>
        [JsonProperty("data", NullValueHandling = NullValueHandling.Ignore)]
        public DpcResultDataBundles Data { get; set; }

        /// <summary>
        /// Returns an empty string when IsEmpty is true. Otherwise each query of every bundle adds
        /// a bullet line holding its ErrorDescription, followed by a blank line. For example, two
        /// bundles with one and two queries give three bullets and six lines.
        /// </summary>
        public string TotalFailedDescription()
        {
            StringBuilder builder = new StringBuilder();
            if (!IsEmpty())
            {
                // The IsEmpty check above ensures that Data and Bundles are non-null here, so both
                // can be dereferenced.
                foreach (DpcResultQuery query in Data.Bundles.SelectMany(x => x.Queries))
                {
                    builder.AppendLine($"⦿ {query.ErrorDescription}");
                    builder.AppendLine();
                }
            }
            else
            {
                return String.Empty;
            }
            return builder.ToString();
        }

        public bool IsEmpty()
        { 
            // The checks run in order, so each member is read only after its parent is known to be
            // non-null. An empty bundle collection also counts as empty.
            return Data == null || Data.Bundles == null || !Data.Bundles.Any(); 
        }
    }

    [Obfuscation(Exclude = true)]
    public class DpcResultMetadata
    {
        [JsonProperty("deviceId")]
        public string DeviceId { get; set; }

        [JsonProperty("clientId")]
        public string ClientId { get; set; }

        [JsonProperty("tenantId")]
        public string TenantId { get; set; }
    }

    [Obfuscation(Exclude = true)]
    public class OqBitlockerInfo
    {
        [JsonProperty("device_id")]
        public string DeviceId { get; set; }

        [JsonProperty("drive_letter")]
        public string DriveLetter { get; set; }


        [JsonProperty("protection_status")]
        public string ProtectionStatus { get; set; }


        [JsonProperty("encryption_method")]
        public string EncryptionMethod { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }


        /// <summary>
        /// Held as text, so any numeric comparison needs parsing first.
        /// </summary>
        [JsonProperty("percentage_encrypted")]
        public string PercentageEncrypted { get; set; }


        [JsonProperty("lock_status")]
        public string LockStatus { get; set; }
    }


    [Obfuscation(Exclude = true)]
    public class OqWindowsSecurityCenter
    {
        [JsonProperty("firewall")]
        public string Firewall { get; set; }

        [JsonProperty("autoupdate")]
        public string AutoUpdate { get; set; }

        [JsonProperty("antivirus")]
        public string AntiVirus { get; set; }

        [JsonProperty("antispyware")]
        public string AntiSpyware { get; set; }

        [JsonProperty("internet_settings")]
        public string InternetSettings { get; set; }


        /// <summary>
        /// The property name differs from the JSON key. The attribute alone fixes the key, so
        /// renaming this property leaves the JSON unchanged.
        /// </summary>
        [JsonProperty("windows_security_center_service")]
        public string SindowsSecurityCenterService { get; set; }



        [JsonProperty("user_account_control")]
        public string UserAccountControl { get; set; }
    }
}
