/*
 * Exposes settings for the integrated web server. Each property reads an app setting named
 * "IntegratedWebServer." plus the property's own name, which CallerMemberName supplies. Enabled
 * and Prefixes fall back to shared configuration when the setting is missing or unusable; the two
 * string properties have no fallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Configuration;
using System.Runtime.CompilerServices;
using Privobex.BuildMaster.Web;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    internal static class IntegratedWebServerConfig
    {
        public static bool Enabled
        {
            // A value that is missing or is not "true"/"false" gives null and falls back to the
            // shared setting.
            get { return ReadAppSettingsBool() ?? SharedConfig.WebServerEnabled; }
        }
        public static IReadOnlyList<string> Prefixes
        {
            get { return ReadAppSettingsArray() ?? SharedConfig.WebServerUrls; }
        }
        public static string WebAppPath
        {
            get { return ReadAppSettingsString(); }
        }
        public static string ReservationUser
        {
            get { return ReadAppSettingsString(); }
        }
        private static string ReadAppSettingsString([CallerMemberName] string keyName = null)
        {
            // Null when the key is absent.
            return ConfigurationManager.AppSettings["IntegratedWebServer." + keyName];
        }
        private static bool? ReadAppSettingsBool([CallerMemberName] string keyName = null)
        {
            var val = ReadAppSettingsString(keyName);
            bool result;
            if (!bool.TryParse(val, out result))
                return null;

            return result;
        }
        private static string[] ReadAppSettingsArray([CallerMemberName] string keyName = null)
        {
            var val = ReadAppSettingsString(keyName);
            // Only a missing or whitespace-only value falls back to the shared URLs.
            if (string.IsNullOrWhiteSpace(val))
                return null;

            // Semicolon-separated and trimmed, with empty pieces dropped. "a; ;b" gives ["a","b"],
            // while ";;" gives an empty array that does not fall back.
            return val.Split(';')
                .Select(s => s.Trim())
                .Where(s => !string.IsNullOrEmpty(s))
                .ToArray();
        }
    }
}
