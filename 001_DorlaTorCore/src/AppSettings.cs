/*
 * Reads string values from the appSettings section of the application configuration. Every
 * overload funnels into one generic lookup that takes a parser and a default.
 */
using System;
using System.Configuration;

namespace DorlaTor.Core
{
    public static class AppSettings
    {
        public static string Get(string settingKey)
        {
            return Get(settingKey, s => s);
        }

        public static string Get(string settingKey, string defaultVal)
        {
            return Get(settingKey, s => s, defaultVal);
        }

        public static T Get<T>(string settingKey, Func<string, T> parseVal)
        {
            return Get(settingKey, parseVal, default);
        }

        /// <summary>
        /// A missing key returns the default without calling the parser, but an empty string value
        /// is still passed to it. A null or empty key throws before any lookup.
        /// </summary>
        public static T Get<T>(string settingKey, Func<string, T> parseVal, T defaultVal)
        {
            if (string.IsNullOrEmpty(settingKey))
            {
                throw new ArgumentException("setting key cannot be null or empty", nameof(settingKey));
            }

            string val = ConfigurationManager.AppSettings[settingKey];

            if (val == null)
                return defaultVal;

            return parseVal(val);
        }
    }
}
