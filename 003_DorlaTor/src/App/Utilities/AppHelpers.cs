/*
 * Gathers static helpers for the OS check, finding .ovpn configuration files, auto start, registry
 * values keyed by the skin's short app name, and preparing OpenVPN configuration text.
 * UpdateConfigurationAuth is the main path: it fills the expiry placeholder, then either rejects
 * text that needs credentials when nobody is signed in or hands it to ApplyCredentials.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using NLog;
using System.Text;
using Microsoft.Win32;

namespace App.Utilities
{
    class AppHelpers
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Computed once, when the class is first used, from the base directory and a name from
        /// Strings.Get.
        /// </summary>
        public static string ExecutablePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Strings.Get(9172));

        /// <summary>
        /// Checks if user's operating system version is Windows 7 or later
        /// and earlier than Windows 10.
        /// </summary>
        public static bool IsSupportedWindowsVersion()
        {
            // Windows 8.1: 6.3.*
            // Windows 8: 6.2.*
            // Windows 7: 6.1.*
            // Windows Vista: 6.0.*
            return Environment.OSVersion.Version >= new Version(6, 1) && Environment.OSVersion.Version < new Version(10, 0);
        }

        #region Files & Directories
        /// <summary>
        /// Adds the matching files of a folder before descending, so a folder's files come ahead of
        /// those in its subfolders.
        /// </summary>
        private static void GetFilesRecursive(DirectoryInfo directory, List<string> fileList, string pattern, bool recursive)
        {
            // The pattern gets a leading "*", so ".ovpn" becomes "*.ovpn".
            var files = directory.GetFiles("*" + pattern);
            foreach (FileInfo fInfo in files)
                fileList.Add(fInfo.FullName);

            if (recursive)
            {
                DirectoryInfo[] subDirectories = directory.GetDirectories();
                foreach (var subDirectory in subDirectories)
                    GetFilesRecursive(subDirectory, fileList, pattern, recursive);
            }
        }

        public static List<string> FindFiles(string directoryPath)
        {
            var filesList = new List<string>();

            // Null or empty input gives an empty list without touching the disk.
            if (directoryPath == null || directoryPath.Length == 0)
                return filesList;

            string pattern = ".ovpn";
            try {
                var directory = new DirectoryInfo(directoryPath);
                // Only a missing folder is swallowed, and the files collected so far are returned;
                // other errors, such as denied access, reach the caller.
                GetFilesRecursive(directory, filesList, pattern, true);
            }
            catch(DirectoryNotFoundException) {}

            return filesList;
        }

        #endregion

        #region Startup
        /// <summary>
        /// Sets DorlaTor to auto startup.
        /// </summary>
        public static void RegisterAutoStart()
        {
            var appName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name + ".exe";
            var filePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, appName);
            
            // Opens the current user's Run key for writing; if it can't be opened, nothing is
            // written. The value name is the short app name and its data is the executable path.
            RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", true);
            if (key != null)
            {
                key.SetValue(DorlaTor.SkinManagement.SkinManager.Default.AppNameShort, filePath);
                key.Close();
            }
        }

        /// <summary>
        /// Sets DorlaTor to not to start automatically on startup.
        /// </summary>
        public static void UnregisterAutoStart()
        {
            RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", true);
            if (key != null)
            {
                // Checked first because RegistryKey.DeleteValue throws when the value doesn't
                // exist.
                if (key.GetValue(DorlaTor.SkinManagement.SkinManager.Default.AppNameShort) != null)
                {
                    key.DeleteValue(DorlaTor.SkinManagement.SkinManager.Default.AppNameShort);
                }
                key.Close();
            }
        }
        #endregion

        /// <summary>
        /// Replaces Without username OpenVPN option with Username/Password using Base64 encoding
        /// if there's connection made with account otherwise just returns given configuration content.
        /// </summary>
        /// <param name="configuration">String object containing configuration details</param>
        /// <returns></returns>
        public static string UpdateConfigurationAuth(string configuration)
        {
            if (configuration == null)
                return null;

            var expiresLine = DorlaTor.WpfApplication.GetInstance().GetCoreApplication().GetExpiresLine();
            // Every "#$expires$#" placeholder is replaced only when an expiry line exists;
            // otherwise the text is kept as is.
            var globalConfig = expiresLine != null ? configuration.Replace("#$expires$#", expiresLine) : configuration;

            var user = DorlaTor.Core.ParseApi.DorlaTorUser.CurrentUser;

            if (user == null)
            {
                // Without a signed-in user, text lacking the credentials placeholder is returned
                // unchanged, and text containing it gives null because it can't be completed.
                if (globalConfig.IndexOf(Strings.Get(8948), StringComparison.OrdinalIgnoreCase) == -1)
                {
                    return globalConfig;
                }
                else
                {
                    logger.Error("Configuration without user authentication can't be used without being signed in.", globalConfig);
                    return null;
                }
            }
            else
            {
                return ApplyCredentials(globalConfig, user.Username, user.Password);
            }
        }

        /// <summary>
        /// Replaces the user authentication placeholder of the configuration with encoded credentials.
        /// </summary>
        public static string ApplyCredentials(string configuration, string username, string password)
        {
            // Encodes the username and password separately, joins them with a colon, and encodes
            // the result again. For example, username "a" and password "b" give "YQ==:Yg==", then
            // "WVE9PTpZZz09" after the tag. Every occurrence of the placeholder is replaced.
            string encodedValue =
                "<auth-user-pass>" + Base64Encode(Base64Encode(username) + ":" + Base64Encode(password));
            return configuration.Replace(Strings.Get(8948), encodedValue);
        }

        public static bool IsValidEmail(string emailString)
        {
            // Only a FormatException means invalid; a null or empty string makes the MailAddress
            // constructor throw other exceptions, which reach the caller.
            try
            {
                // If emailString is not valid FormatException is raised by
                // MailAddress constructor.
                new System.Net.Mail.MailAddress(emailString);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// Encodes string input to Base64 characters.
        /// </summary>
        static string Base64Encode(string value)
        {
            // A null value throws in GetBytes, so ApplyCredentials needs both username and
            // password set.
            byte[] valueAsBytes = System.Text.Encoding.ASCII.GetBytes(value);
            return System.Convert.ToBase64String(valueAsBytes);
        }

        /// <summary>
        /// Returns Guid that is stored in registry key. If key doesn't exist empty Guid
        /// is returned.
        /// </summary>
        public static Guid GetGuidFromRegistry()
        {
            string subKey = @"Software\" + DorlaTor.SkinManagement.SkinManager.Default.AppNameShort;
            // Opened read-only. A missing key returns Guid.Empty; otherwise the using block closes
            // the key.
            RegistryKey appKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(subKey);

            Guid storedGuid = Guid.Empty;
            if (appKey == null)
            {
                return storedGuid;
            }

            using (appKey)
            {
                string tunnelGuidStr = (string)appKey.GetValue("tunnelGuid", null);
                // A missing or unparsable value leaves storedGuid as Guid.Empty, because TryParse
                // sets it to empty on failure.
                Guid.TryParse(tunnelGuidStr, out storedGuid);
                return storedGuid;
            }
        }
    }
}
