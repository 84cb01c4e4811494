/*
 * Reads and writes per-user preferences as strings, keyed by the current web user's name and the
 * property name taken through nameof, so renaming a property changes its stored key. Each get and
 * each set goes straight to the database, and nothing is cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;

namespace Privobex.BuildMaster.Users
{
    /// <summary>
    /// The signed-in web user's own preferences, stored in the UserSettings table by user name.
    /// </summary>
    public static class UserConfig
    {
        public static bool DarkMode
        {
            // Only the exact text "true" reads as on; a missing value reads as false.
            get => Get(nameof(DarkMode)) == "true";
            set => Set(nameof(DarkMode), value ? "true" : "false");
        }

        public static bool HideDarkModePrompt
        {
            get => Get(nameof(HideDarkModePrompt)) == "true";
            set => Set(nameof(HideDarkModePrompt), value ? "true" : "false");
        }

        /// <summary>The applications shown first, in the order chosen.</summary>
        public static IEnumerable<int> FavoriteApplicationIds
        {
            // Ids are stored comma-separated in the chosen order; entries that AH.ParseInt returns
            // null for are skipped.
            get => (Get(nameof(FavoriteApplicationIds)) ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(AH.ParseInt).Where(i => i != null).Select(i => i.Value).ToList();
            // A null list is stored as an empty string, which reads back as an empty list.
            set => Set(nameof(FavoriteApplicationIds), string.Join(",", value ?? Enumerable.Empty<int>()));
        }

        /// <summary>The time zone the user reads times in; null for the server's.</summary>
        public static TimeZoneInfo TimeZone
        {
            get
            {
                var id = Get(nameof(TimeZone));
                if (string.IsNullOrEmpty(id))
                    return null;
                try
                {
                    return TimeZoneInfo.FindSystemTimeZoneById(id);
                }
                catch (Exception ex) when (ex is TimeZoneNotFoundException || ex is InvalidTimeZoneException)
                {
                    // An unknown or invalid zone id reads the same as an unset one: null, meaning
                    // the server's zone.
                    return null;
                }
            }
            set => Set(nameof(TimeZone), value?.Id);
        }

        /// <summary>
        /// With no signed-in user, settings are read and written under the empty name.
        /// </summary>
        private static string UserName => WebUserContext.UserInfo?.Name ?? string.Empty;
        private static string Get(string name) => DB.UserSettings_GetValue(UserName, name);
        private static void Set(string name, string value) => DB.UserSettings_SetValue(UserName, name, value);
    }
}
