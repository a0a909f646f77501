/*
 * Describes an OpenVPN connection for one user: the serialized username, log path, .ovpn text, and
 * fallback port and protocol. Derived paths place the config file in a per-user folder under the
 * process's config directory. The static IsOpenVpnInstallationOk checks the executable's folder
 * and asks WMI for the tap0901 driver, and it returns true on any exception. Equality adds the
 * username and config text to the base comparison.
 */
using Newtonsoft.Json;
using NLog;
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace DorlaTor.Core.WebApiInterface
{
    public class OpenVPNConfig : Vpn.VPNConfigBase
    {
        /// <summary>
        /// Built once from the platform's invalid file-name characters, escaped and wrapped in one
        /// character class, so any single such character matches.
        /// </summary>
        private static readonly Regex illegalInFileName = new(@"[" + Regex.Escape(new string(Path.GetInvalidFileNameChars())) + @"]", RegexOptions.Compiled);
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public string Username { get; set; }

        public string OpenVpnLogPath { get; set; }

        /// <summary>
        /// Derived paths are JsonIgnore, so they are computed again from Username and the process
        /// paths rather than stored.
        /// </summary>
        [JsonIgnore] public string OpenVpnExePath => DorlaTorProcess.OpenVpnExePath;

        [JsonIgnore] public string OpenVpnConfigDir => Path.Combine(GetConfigDir(Username), "UsedOpenVpnConfigs");

        [JsonIgnore] public string OpenVpnConfigFilePath => Path.Combine(OpenVpnConfigDir, NetworkId + ".ovpn");

        public string OpenVpnConfigFileContent { get; set; }

        public override string Protocol => "OpenVPN";

        public int FallbackPort { get; set; }

        public string FallbackProtocol { get; set; }

        public static string GetConfigDir(string username)
        {
            // Each invalid character is removed rather than replaced, so on Windows "corp\alice"
            // becomes folder "corpalice", and two names that differ only in such characters share
            // one folder. A null username makes Regex.Replace throw.
            var parentDir = illegalInFileName.Replace(username, "");
            return Path.Combine(DorlaTorProcess.GetAbsolutePath("config"), parentDir);
        }

        public void SetFallback(int port, string protocol)
        {
            FallbackPort = port;
            FallbackProtocol = protocol;
        }

        public static bool IsOpenVpnInstallationOk()
        {
            try
            {
                var binaryNames = new[]
                {
                    "openvpn.exe"
                };

                // A blank instance is enough here because OpenVpnExePath comes from the process,
                // not from any field of this object.
                var tmpConfig = new OpenVPNConfig();
                var openVpnDir = Path.GetDirectoryName(tmpConfig.OpenVpnExePath);

                if (!Directory.Exists(openVpnDir))
                {
                    Logger.Warn("OpenVpn check: binaries directory does not exist. " + openVpnDir);
                    return false;
                }

                // Bare file names are compared with the default case-sensitive string comparison.
                // With one required name, the count is 1 when openvpn.exe is present and 0
                // otherwise.
                var totalExesFound = Directory.GetFiles(openVpnDir).Select(Path.GetFileName).Intersect(binaryNames)
                    .Count();

                if (totalExesFound < binaryNames.Length)
                {
                    Logger.Warn("OpenVpn check: {0} of {1} required OpenVPN binary files are missing. ",
                        binaryNames.Length - totalExesFound, binaryNames.Length);
                    return false;
                }

                // When no driver matches, FirstOrDefault yields null and the method returns false.
                var query = new SelectQuery("Win32_SystemDriver") { Condition = @"Name = 'tap0901'" };
                using var searcher = new ManagementObjectSearcher(query);
                var service = searcher.Get().OfType<ManagementBaseObject>().FirstOrDefault();
                if (service == null)
                {
                    Logger.Warn("OpenVpn check: no TAP drivers installed.");
                    return false;
                }

                // A missing Status becomes an empty string, which fails the case-insensitive match
                // against "OK".
                var status = (service.GetPropertyValue("Status") ?? string.Empty);
                var res = string.Equals("OK", status.ToString(), StringComparison.InvariantCultureIgnoreCase);
                if (!res)
                {
                    Logger.Warn("OpenVpn check: TAP driver is not OK. Status: {0}.", status);
                }
                return res;
            }
            catch (Exception e)
            {
                // We might have an incompatible driver
                Logger.Warn(e,
                    "OpenVpn check: unexpected exception while verifying OpenVPN installation. We will assume that the installation is OK.");
                return true;
            }
        }

        public override bool Equals(object obj)
        {
            // The base comparison and both username and config content must all match; an object
            // of another type fails the pattern test.
            return base.Equals(obj)
                   && obj is OpenVPNConfig o && Equals(o);
        }

        public override int GetHashCode()
        {
            HashCode hashCode = new HashCode();
            hashCode.Add(base.GetHashCode());
            hashCode.Add(Username);
            hashCode.Add(SplitTunnelingEnabled);
            hashCode.Add(OpenVpnConfigFileContent);
            return hashCode.ToHashCode();
        }

        private bool Equals(OpenVPNConfig obj)
        {
            return Username == obj.Username && OpenVpnConfigFileContent == obj.OpenVpnConfigFileContent;
        }

        public OpenVPNConfig() : base(Vpn.VPNConfigFlags.None)
        {
        }
    }
}
