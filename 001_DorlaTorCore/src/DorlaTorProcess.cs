/*
 * Derives the product identity and the paths of the companion executables from the running
 * executable's name, then builds app data, log and settings paths from them. ProductName comes
 * from an environment variable or the first command-line argument. It feeds ProductId, the pipe
 * name, the settings file names and the HKLM key "SOFTWARE\<ProductName>". The path properties map
 * between the UI, service, CLI, helper service and WgHost executables by swapping file-name
 * suffixes, recomputing from ExePath on every read. Registry access goes through RegistryManager,
 * and the accessors here catch its failures and return a default port, false or null instead.
 */
using System;
using System.IO;
using System.Linq;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Extensions;
using System.Security.AccessControl;
using System.Security.Principal;
using NLog;

namespace DorlaTor.Core
{
    public class DorlaTorProcess
    {
        /// <summary>
        /// Returned by GetServiceTcpPort whenever the registry value is missing, unreadable or not
        /// convertible to an int.
        /// </summary>
        public const int DEFAULT_TCP_PORT = 25230;
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// For Resharper, we return a fake path because it runs this project as a .dll
        /// Which actually is returned as a valid exe path. Fix this bug this way.
        /// </summary>
        private static readonly bool _isResharperTestRunner = Path.GetFileName(Environment.GetCommandLineArgs().First()).Contains("Resharper", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// ExePath returns this path in the current directory instead of the real one when
        /// _isResharperTestRunner matched, and the file does not have to exist.
        /// </summary>
        private static readonly string _resharperTestRunnerFakePath = Path.Combine(Environment.CurrentDirectory, "FakeHostExe.exe");

        /// <summary>
        /// Registry key shared by the TCP port and the update and workspace values, e.g.
        /// "SOFTWARE\Zenrora".
        /// </summary>
        private static string TcpPortKeyName => "SOFTWARE\\" + ProductName;
        /// <summary>
        /// Value name under TcpPortKeyName that StoreServiceTcpPort writes and GetServiceTcpPort
        /// reads.
        /// </summary>
        private static string TcpPortValueName => "TcpPort";

        /// <summary>
        /// ProductId is A-Z, 0-9 upper-case string taken from ProductName.
        /// </summary>
        public static string ProductId { get; } = new string(ProductName.Where(c => char.IsUpper(c) || char.IsNumber(c)).ToArray());
        /// <summary>
        /// The environment variable wins when set. Otherwise the name comes from the executable
        /// file name with the companion suffixes removed, e.g. "Zenrora.Service.exe" gives
        /// "Zenrora".
        /// </summary>
        public static string ProductName
        {
            // Recomputed on every read, whereas ProductId captures it once at type initialization,
            // keeping only upper-case letters and digits, e.g. "MyApp2" gives "MA2".
            get
            {
                // An empty variable counts as unset, so the executable name is used.
                string exeOverride = Environment.GetEnvironmentVariable("Zenrora_ProductName");
                if (!string.IsNullOrEmpty(exeOverride))
                {
                    return exeOverride;
                }

                // The first command-line argument is the program path, and with no arguments the
                // hard-coded default name is returned.
                string pathFromCmd = Environment.GetCommandLineArgs().FirstOrDefault();
                if (pathFromCmd == null)
                {
                    return "Zenrora";
                }
                // Each suffix is removed wherever it occurs in the name, not only at the end, e.g.
                // "C:\Apps\Foo.Cli.exe" becomes "Foo.Cli" and then "Foo".
                pathFromCmd = Path.GetFileNameWithoutExtension(pathFromCmd)
                              .Replace(".Service", string.Empty)
                              .Replace(".Cli", string.Empty)
                              .Replace(".WgHost", string.Empty)
                              .Replace(".HelperService", string.Empty);

                return pathFromCmd;
            }
        }

        /// <summary>
        /// Process-wide settable value, null until assigned.
        /// </summary>
        public static string GrpcAuthToken { get; set; }

        /// <summary>
        /// Every process with the same ProductName computes the same name, e.g. "MyApp_main_pipe".
        /// </summary>
        public static string MainPipeName => ProductName + "_main_pipe";

        /// <summary>
        /// Drops only the last extension, e.g. "Foo.Service.exe" gives "Foo.Service", which
        /// IsService then inspects.
        /// </summary>
        public static string ExeName => Path.GetFileNameWithoutExtension(ExePath);

        public static string ExePath
        {
            get
            {
                // Decided once at type initialization, so this branch is fixed for the process
                // lifetime.
                if (_isResharperTestRunner)
                {
                    return _resharperTestRunnerFakePath;
                }

                // Replace changes every ".dll" in the path, so a host that reports "Foo.dll" as
                // the first argument yields "Foo.exe".
                return Environment.GetCommandLineArgs().First().Replace(".dll", ".exe");
            }
        }

        /// <summary>
        /// GetAbsolutePath and OpenVpnExePath resolve their relative paths against this directory.
        /// </summary>
        public static string ExeDir => Path.GetDirectoryName(ExePath);

        public static string CurrentVersion => Utils.GetCurrentAppVersion.ToString();

        /// <summary>
        /// Suffixes are checked from most to least specific, because the UI suffix ".exe" matches
        /// every name. Every companion maps to the UI path.
        /// </summary>
        public static string UiExePath
        {
            get
            {
                if (ExePath.EndsWith(ServiceSuffixWithExtension, StringComparison.OrdinalIgnoreCase))
                {
                    // For example, "Zenrora.Service.exe" becomes "Zenrora.exe".
                    return ExePath.Replace(ServiceSuffixWithExtension, UiSuffixWithExtension, StringComparison.OrdinalIgnoreCase);
                }

                if (ExePath.EndsWith(CliSuffixWithExtension, StringComparison.OrdinalIgnoreCase))
                {
                    return ExePath.Replace(CliSuffixWithExtension, UiSuffixWithExtension, StringComparison.OrdinalIgnoreCase);
                }

                // ".HelperService.exe" does not end with ".Service.exe" because the letter before
                // "Service" is not a dot, so the helper needs its own check.
                if (ExePath.EndsWith(HelperServiceSuffixWithExtension, StringComparison.OrdinalIgnoreCase))
                {
                    return ExePath.Replace(HelperServiceSuffixWithExtension, UiSuffixWithExtension, StringComparison.OrdinalIgnoreCase);
                }

                if (ExePath.EndsWith(WgHostSuffixWithExtension, StringComparison.OrdinalIgnoreCase))
                {
                    return ExePath.Replace(WgHostSuffixWithExtension, UiSuffixWithExtension, StringComparison.OrdinalIgnoreCase);
                }

                // In case we were unable to get actual UI path, return actual path and hope the best...
                return ExePath;
            }
        }

        /// <summary>
        /// The final fallback assumes the UI executable. Replacing ".exe" turns "Zenrora.exe" into
        /// "Zenrora.Service.exe".
        /// </summary>
        public static string ServiceExePath
        {
            get
            {
                if (ExePath.EndsWith(ServiceSuffixWithExtension, StringComparison.OrdinalIgnoreCase))
                {
                    return ExePath;
                }

                if (ExePath.EndsWith(CliSuffixWithExtension, StringComparison.OrdinalIgnoreCase))
                {
                    return ExePath.Replace(CliSuffixWithExtension, ServiceSuffixWithExtension, StringComparison.OrdinalIgnoreCase);
                }

                if (ExePath.EndsWith(HelperServiceSuffixWithExtension, StringComparison.OrdinalIgnoreCase))
                {
                    return ExePath.Replace(HelperServiceSuffixWithExtension, ServiceSuffixWithExtension, StringComparison.OrdinalIgnoreCase);
                }

                if (ExePath.EndsWith(WgHostSuffixWithExtension, StringComparison.OrdinalIgnoreCase))
                {
                    return ExePath.Replace(WgHostSuffixWithExtension, ServiceSuffixWithExtension, StringComparison.OrdinalIgnoreCase);
                }

                // Unlike the checks above this Replace is case-sensitive and replaces every ".exe"
                // in the path, e.g. "C:\Apps\Foo.exe" gives "C:\Apps\Foo.Service.exe".
                return ExePath.Replace(UiSuffixWithExtension, ServiceSuffixWithExtension);
            }
        }

        public static string HelperServiceExePath
        {
            get
            {
                // The check order differs from UiExePath, but no path can end with two of these
                // four suffixes, so any order before the ".exe" fallback gives the same result.
                if (ExePath.EndsWith(HelperServiceSuffixWithExtension, StringComparison.OrdinalIgnoreCase))
                {
                    return ExePath;
                }

                if (ExePath.EndsWith(CliSuffixWithExtension, StringComparison.OrdinalIgnoreCase))
                {
                    return ExePath.Replace(CliSuffixWithExtension, HelperServiceSuffixWithExtension, StringComparison.OrdinalIgnoreCase);
                }

                if (ExePath.EndsWith(ServiceSuffixWithExtension, StringComparison.OrdinalIgnoreCase))
                {
                    return ExePath.Replace(ServiceSuffixWithExtension, HelperServiceSuffixWithExtension, StringComparison.OrdinalIgnoreCase);
                }

                if (ExePath.EndsWith(WgHostSuffixWithExtension, StringComparison.OrdinalIgnoreCase))
                {
                    return ExePath.Replace(WgHostSuffixWithExtension, HelperServiceSuffixWithExtension, StringComparison.OrdinalIgnoreCase);
                }

                // Fallback treats the path as the UI executable, e.g. "Foo.exe" gives
                // "Foo.HelperService.exe", and like ServiceExePath it is case-sensitive.
                return ExePath.Replace(UiSuffixWithExtension, HelperServiceSuffixWithExtension);
            }
        }

        /// <summary>
        /// Service name is the helper file name without ".exe", e.g. "Zenrora.HelperService".
        /// </summary>
        public static string HelperServiceName => Path.GetFileName(HelperServiceExePath).Replace(".exe", string.Empty);

        /// <summary>
        /// UiSuffixWithExtension below is plain ".exe" and matches every executable, so the mapping
        /// properties only use it as a fallback or as a replacement target.
        /// </summary>
        public static string HelperServiceSuffixWithExtension => ".HelperService.exe";

        public static string CliSuffixWithExtension => ".Cli.exe";

        public static string ServiceSuffixWithExtension => ".Service.exe";

        public static string WgHostSuffixWithExtension => ".WgHost.exe";

        public static string UiSuffixWithExtension => ".exe";

        /// <summary>
        /// For example "C:\Apps\Foo.Cli.exe" maps to "Foo" via UiExePath.
        /// </summary>
        public static string UiExeName => Path.GetFileNameWithoutExtension(UiExePath);

        /// <summary>
        /// Path.Combine returns relativePath unchanged when it is already rooted, so absolute paths
        /// pass through.
        /// </summary>
        public static string GetAbsolutePath(string relativePath)
        {
            var combinedPath = Path.Combine(ExeDir, relativePath);
            return combinedPath;
        }

        /// <summary>
        /// The app setting "OpenVpnExePath" wins when set.
        /// </summary>
        public static string OpenVpnExePath => AppSettings.Get("OpenVpnExePath", GetAbsolutePath(@"bin\openvpn.exe"));

        /// <summary>
        /// Gets data folder path
        /// </summary>
        /// <returns>Path</returns>
        public static string GetAppDataDirectory()
        {
            // Uses the per-user local application data folder, so each Windows user gets a
            // separate product folder.
            var appDataRoamingPath =
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(appDataRoamingPath, ProductName);
        }

        /// <summary>
        /// GetLogsDirectory passes "Log" here, giving "&lt;local app
        /// data&gt;\&lt;ProductName&gt;\Log".
        /// </summary>
        public static string GetAppDataDirectory(string subdirecotry)
        {
            return Path.Combine(GetAppDataDirectory(), subdirecotry);
        }
        
        public static string GetLogsDirectory()
        {
            return GetAppDataDirectory("Log");
        }

        /// <summary>
        /// sid becomes a subfolder name, so settings are kept per sid, and an empty sid yields the
        /// app data directory itself.
        /// </summary>
        public static string GetSettingsDirectory(string sid)
        {
            return Path.Combine(GetAppDataDirectory(), sid);
        }

        /// <summary>
        /// Gets full qualified path for settings.json file.
        /// </summary>
        public static string GetSettingsJsonFilePath(string sid = null)
        {
            // A null sid becomes empty, and Path.Combine skips an empty part, so the file sits
            // directly in the app data directory.
            return Path.Combine(GetSettingsDirectory(sid ?? string.Empty), GetSettingsJsonFileName());
        }

        public static string GetSettingsJsonFileName()
        {
            // Lower-cased product name, e.g. "zenrora_settings_new.json".
            return ProductName.ToLower() + "_settings_new.json";
        }

        /// <summary>
        /// Get file name for setting.xml file
        /// </summary>
        public static string GetSettingsXmlFileName()
        {
            // Same pattern as the JSON name, e.g. "myapp_settings_new.xml", with ToLower using the
            // current culture.
            return ProductName.ToLower() + "_settings_new.xml";
        }

        /// <summary>
        /// Returns false instead of throwing when the key is missing (RegistryManager does not
        /// create it) or the write fails, and an int is stored as a DWORD.
        /// </summary>
        public static bool StoreServiceTcpPort(int port)
        {
            try
            {
                RegistryManager.SetValue(TcpPortKeyName, TcpPortValueName, port);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static int GetServiceTcpPort()
        {
            try
            {
                // A missing value reads as null and a missing key throws ArgumentException, both
                // ending in the default, and a non-numeric string fails in Convert.ToInt32 and
                // lands in the catch too.
                object data = RegistryManager.GetValue(TcpPortKeyName, TcpPortValueName);
                if (data == null)
                {
                    return DEFAULT_TCP_PORT;
                }
                return Convert.ToInt32(data);
            }
            catch
            {
                return DEFAULT_TCP_PORT;
            }
        }

        /// <summary>
        /// Grants full control to the world SID (Everyone), so processes under any account can open
        /// a mutex created with these rights.
        /// </summary>
        public static MutexSecurity GetDefaultMutexAccessRights()
        {
            var allowEveryoneRule = new MutexAccessRule(
                new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                MutexRights.FullControl,
                AccessControlType.Allow);
            var securitySettings = new MutexSecurity();
            securitySettings.AddAccessRule(allowEveryoneRule);
            return securitySettings;
        }

        public static bool IsService
        {
            get
            {
                // Case-sensitive, true for "Foo.Service" but false for "Foo.HelperService", which
                // has no dot right before "Service".
                return ExeName.Contains(".Service");
            }
        }

        /// <summary>
        /// Check if we deferred a required update from an Auto-Update
        /// and need to update on boot (via Actual-Service).
        /// </summary>
        public static bool ShouldAgentUpdateOnBoot(Version currentVersion)
        {
            // Both conditions must hold: a downloaded version that VersionHelper.NeedUpdateTo
            // accepts over currentVersion, and an automatic-updates value that parses as true.
            try
            {
                // A missing key throws ArgumentException, caught below as false, while other
                // exceptions from the registry are not caught here.
                var version = RegistryManager.GetValue("SOFTWARE\\" + ProductName, Constants.DownloadedUpdateVersionRegVal);
                if (version == null || !Version.TryParse(version.ToString(), out var latest)
                                    || !VersionHelper.NeedUpdateTo(
                                        currentVersion,
                                        latest))
                {
                    return false;
                }

                var autoUpdates = RegistryManager.GetValue("SOFTWARE\\" + ProductName, Constants.AutomaticUpdatesRegVal);
                // bool.TryParse accepts "true" or "false" in any case, so a DWORD 1 becomes the
                // text "1", fails to parse and gives false.
                if (autoUpdates == null || !bool.TryParse(autoUpdates.ToString(), out var autoUpdatesValue))
                {
                    return false;
                }

                return autoUpdatesValue;
            }
            catch (ArgumentException e)
            {
                Logger.Warn("Update: could not check if we need to update on boot", e);
                return false;
            }
        }

        public static string GetStaticWorkspace()
        {
            try
            {
                var staticWorkspace = RegistryManager.GetValue("SOFTWARE\\" + ProductName, Constants.StaticWorkspace);
                // A missing value gives null, and single quotes are trimmed from both ends, e.g.
                // "'ws1'" gives "ws1".
                return staticWorkspace?.ToString()?.Trim('\'');
            }
            catch (Exception e)
            {
                // Any failure, including a missing key, is logged and turned into null.
                Logger.Error(e,$"Failed to read {Constants.StaticWorkspace} value from registry path: SOFTWARE\\" + ProductName );
                return null;
            }
        }

        public static void DeleteStaticWorkspace()
        {
            try
            {
                // RegistryManager.DeleteValue ignores a missing value, so only a missing key or a
                // registry error reaches the logged catch.
                RegistryManager.DeleteValue("SOFTWARE\\" + ProductName, Constants.StaticWorkspace);
            }
            catch (Exception ex)
            {
                Logger.Error(ex,$"Failed to delete {Constants.StaticWorkspace} value from registry path: SOFTWARE\\" + ProductName );
            }
        }
    }
}
