/*
 * Probes the local machine registry once, in the constructor, for .NET Framework install markers
 * and exposes the result as read-only flags that Json.NET writes under version-style keys. Each
 * flag comes from GetHklmSubkeyValue, where a missing subkey or a missing value counts as not
 * installed. Profile stays null, and is then left out of the JSON, unless a v4 Client or Full key
 * carries an Install value.
 */
using Microsoft.Win32;
using Newtonsoft.Json;

namespace DorlaTor.Misc
{
    /// <summary>
    /// Cached .NET versions from registry
    /// </summary>
    public class DotNetVersions
    {
        [JsonProperty("v2.0")]
        public bool V20 { get; private set; }

        [JsonProperty("v3.0")]
        public bool V30 { get; private set; }

        [JsonProperty("v3.5")]
        public bool V35 { get; private set; }

        [JsonProperty("v4.0")]
        public bool V40 { get; private set; }

        [JsonProperty("v4.5")]
        public bool V45 { get; private set; }

        /// <summary>
        /// E.g. Client if v4.0+, null if not. If v4.5+ installed then 'Full' will be present.
        /// </summary>
        [JsonProperty("Profile", NullValueHandling = NullValueHandling.Ignore)]
        public string Profile { get; private set; }


        public DotNetVersions()
        {
            V20 = HklmSubkeyValueExists(
                @"Software\Microsoft\NET Framework Setup\NDP\v2.0.50727", "Install");
            V30 = HklmSubkeyValueExists(
                @"Software\Microsoft\NET Framework Setup\NDP\v3.0\Setup", "InstallSuccess");
            V35 = HklmSubkeyValueExists(
                @"Software\Microsoft\NET Framework Setup\NDP\v3.5", "Install");

            if (HklmSubkeyValueExists(@"Software\Microsoft\NET Framework Setup\NDP\v4\Client", "Install"))
            {
                V40 = true;
                Profile = "Client";
            }
            // Full is checked after Client, so when both keys carry Install, Profile ends as
            // "Full"; V40 is true if either one is present.
            if (HklmSubkeyValueExists(@"Software\Microsoft\NET Framework Setup\NDP\v4\Full", "Install"))
            {
                V40 = true;
                Profile = "Full";
            }

            // This reuses the v4\Full key but looks for a Release value instead of Install, so it
            // does not depend on the Profile checks above.
            V45 = HklmSubkeyValueExists(@"Software\Microsoft\NET Framework Setup\NDP\v4\Full", "Release");
        }

        private bool HklmSubkeyValueExists(string hklmSubkeyPath, string subkeyValueName)
        {
            return GetHklmSubkeyValue(hklmSubkeyPath, subkeyValueName) != null;
        }

        /// <summary>
        /// Opens the subkey under HKEY_LOCAL_MACHINE and returns null when it is absent; otherwise
        /// it returns the named value, or null if there is no such value, and disposes the key in
        /// both cases.
        /// </summary>
        private static object GetHklmSubkeyValue(string hklmSubkeyPath, string subkeyValueName)
        {
            var key = Registry.LocalMachine.OpenSubKey(hklmSubkeyPath);
            if (key == null)
            {
                return null;
            }
            using (key)
            {
                return key.GetValue(subkeyValueName);
            }
        }
    }
}
