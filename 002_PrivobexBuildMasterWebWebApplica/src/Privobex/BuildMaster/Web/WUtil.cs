using System;
using System.Globalization;
using System.Web;
using Privobex.BuildMaster.Licensing;
using Privobex.BuildMaster.Users;
using Privobex.BuildMaster.Web.Security;

namespace Privobex.BuildMaster.Web
{
    /// <summary>How <see cref="WUtil.FormatUtcDateTime"/> writes a date.</summary>
    internal enum DateTimeFormat
    {
        /// <summary>The local date and time, short (e.g. 3/14/2024 1:05 PM).</summary>
        Default,
        /// <summary>The local date and time with seconds.</summary>
        Detailed,
        /// <summary>The local date and time, long.</summary>
        Local,
        /// <summary>The local date and time in ISO 8601 form (e.g. 2024-03-14T13:05:09).</summary>
        ISO8601DateTime,
        /// <summary>The user's preferred form (here: as Default).</summary>
        UserDefined,
        /// <summary>The local date only, short (e.g. 3/14/2024).</summary>
        Short,
        /// <summary>The local date and time, long with seconds (e.g. Thursday, March 14, 2024 1:05:09 PM).</summary>
        Full,
        /// <summary>Relative to today: "today at 1:05 PM", "yesterday at 1:05 PM", else "Mar 14, 2024".</summary>
        Friendly,
        /// <summary>The local date with its day of the week (e.g. Thu, Mar 14, 2024).</summary>
        ShortMonthAndDayOfWeekWithYear,
        /// <summary>The UTC date and time in ISO 8601 form (e.g. 2024-03-14T13:05:09Z), which scripts turn into the browser's local time.</summary>
        ClientConvertibleLongDateTime,
        /// <summary>The local date and time, short (as Default).</summary>
        ShortDateTime,
        /// <summary>The local date and time, short (as Default).</summary>
        ShortDateAndTime,
        /// <summary>The local date and time, short (as Default).</summary>
        ShortDateShortTime,
        /// <summary>The local date and time, short (as Default).</summary>
        DateAndTime,
        /// <summary>The local date and time, short (as Default).</summary>
        DateTime,
        /// <summary>The local date and time with seconds (as Detailed).</summary>
        DateTimeSeconds,
        /// <summary>The local date and time, long (as Local).</summary>
        Long,
        /// <summary>The local time of day only (e.g. 1:05 PM).</summary>
        TimeOfDayOnly,
        /// <summary>How long ago: "just now", "5 minutes ago", "3 hours ago", "2 days ago"; older than a month as a short date.</summary>
        Relative,
        /// <summary>How long ago, short: "now", "5m", "3h", "2d"; older than a month as a short date.</summary>
        RelativeTimeShort,
        /// <summary>The local date and time, short, without seconds (e.g. 3/14/2024 1:05 PM).</summary>
        DateTimeShortNoSeconds,
        /// <summary>The local date and time, long with seconds (as Full).</summary>
        LocalTimeFull
    }

    /// <summary>Formatting helpers of the web pages.</summary>
    internal static class WUtil
    {
        private const string TimeZoneItemKey = "Privobex.BuildMaster.Web.WUtil.TimeZone";

        /// <summary>
        /// The UTC date <paramref name="utcDate"/> in the signed-in user's time zone (the server's when the user
        /// has chosen none, and outside a signed-in request), as <paramref name="format"/> says; null gives null.
        /// </summary>
        public static string FormatUtcDateTime(this DateTime utcDate, DateTimeFormat format = DateTimeFormat.Default) => FormatUtcDateTime((DateTime?)utcDate, format);

        public static string FormatUtcDateTime(this DateTime? utcDate, DateTimeFormat format = DateTimeFormat.Default)
        {
            if (utcDate == null)
                return null;

            var zone = GetUserTimeZone();
            var utc = DateTime.SpecifyKind(utcDate.Value, DateTimeKind.Utc);
            var local = TimeZoneInfo.ConvertTimeFromUtc(utc, zone);
            switch (format)
            {
                case DateTimeFormat.Detailed:
                    return local.ToString("G", CultureInfo.CurrentCulture);
                case DateTimeFormat.Local:
                    return local.ToString("f", CultureInfo.CurrentCulture);
                case DateTimeFormat.ISO8601DateTime:
                    return local.ToString("s", CultureInfo.InvariantCulture);
                case DateTimeFormat.Short:
                    return local.ToString("d", CultureInfo.CurrentCulture);
                case DateTimeFormat.DateTimeSeconds:
                    return local.ToString("G", CultureInfo.CurrentCulture);
                case DateTimeFormat.Long:
                    return local.ToString("f", CultureInfo.CurrentCulture);
                case DateTimeFormat.TimeOfDayOnly:
                    return local.ToString("t", CultureInfo.CurrentCulture);
                case DateTimeFormat.Relative:
                case DateTimeFormat.RelativeTimeShort:
                    return FormatRelative(DateTime.UtcNow - utc, local, format == DateTimeFormat.RelativeTimeShort);
                case DateTimeFormat.Full:
                case DateTimeFormat.LocalTimeFull:
                    return local.ToString("F", CultureInfo.CurrentCulture);
                case DateTimeFormat.DateTimeShortNoSeconds:
                    return local.ToString("g", CultureInfo.CurrentCulture);
                case DateTimeFormat.Friendly:
                    var today = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, zone).Date;
                    if (local.Date == today)
                        return "today at " + local.ToString("t", CultureInfo.CurrentCulture);
                    if (local.Date == today.AddDays(-1))
                        return "yesterday at " + local.ToString("t", CultureInfo.CurrentCulture);
                    return local.ToString("MMM d, yyyy", CultureInfo.CurrentCulture);
                case DateTimeFormat.ShortMonthAndDayOfWeekWithYear:
                    return local.ToString("ddd, MMM d, yyyy", CultureInfo.CurrentCulture);
                case DateTimeFormat.ClientConvertibleLongDateTime:
                    return utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
                default:
                    return local.ToString("g", CultureInfo.CurrentCulture);
            }
        }

        /// <summary>
        /// True for a path on this site ("/a", "/"): it starts with one '/', not "//" (another host to a
        /// browser), and has no backslash or control character (which browsers may turn into one).
        /// </summary>
        public static bool IsLocalUrl(string url)
        {
            if (string.IsNullOrEmpty(url) || url[0] != '/')
                return false;
            foreach (var c in url)
            {
                if (char.IsControl(c) || c == '\\')
                    return false;
            }
            return url.Length == 1 || url[1] != '/';
        }

        /// <summary>The signed-in user's chosen time zone, read once a request; else the server's.</summary>
        private static TimeZoneInfo GetUserTimeZone()
        {
            if (WebUserContext.IsAnonymous)
                return TimeZoneInfo.Local;
            var items = HttpContext.Current?.Items;
            if (items?[TimeZoneItemKey] is TimeZoneInfo zone)
                return zone;
            zone = UserConfig.TimeZone ?? TimeZoneInfo.Local;
            if (items != null)
                items[TimeZoneItemKey] = zone;
            return zone;
        }

        private static string FormatRelative(TimeSpan ago, System.DateTime local, bool brief)
        {
            if (ago.TotalDays >= 31 || ago < TimeSpan.Zero)
                return local.ToString("d", CultureInfo.CurrentCulture);
            if (ago.TotalMinutes < 1)
                return brief ? "now" : "just now";
            if (ago.TotalHours < 1)
                return brief ? (int)ago.TotalMinutes + "m" : (int)ago.TotalMinutes + " minute(s) ago";
            if (ago.TotalDays < 1)
                return brief ? (int)ago.TotalHours + "h" : (int)ago.TotalHours + " hour(s) ago";
            return brief ? (int)ago.TotalDays + "d" : (int)ago.TotalDays + " day(s) ago";
        }

        /// <summary>
        /// When and by whom something was done: "3/14/2024 1:05 PM by Admin" (the date as
        /// <paramref name="format"/> says; without a user only the date, without a date nothing).
        /// </summary>
        public static string FormatFriendlyUserActionTime(this string userName, DateTime? utcDate, DateTimeFormat format = DateTimeFormat.Default)
        {
            var date = FormatUtcDateTime(utcDate, format);
            if (date == null)
                return null;
            return string.IsNullOrEmpty(userName) ? date : date + " by " + userName;
        }

        /// <summary>Black or white, whichever reads better on the background color "#rrggbb" (or "#rgb").</summary>
        public static string GetContrastingTextColor(this string backgroundColor)
        {
            var hex = (backgroundColor ?? "").Trim().TrimStart('#');
            if (hex.Length == 3)
                hex = string.Concat(hex[0], hex[0], hex[1], hex[1], hex[2], hex[2]);
            if (hex.Length != 6 || !int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int rgb))
                return "#000000";

            int r = (rgb >> 16) & 0xFF, g = (rgb >> 8) & 0xFF, b = rgb & 0xFF;
            // perceived brightness (ITU-R BT.601)
            return (r * 299 + g * 587 + b * 114) / 1000 >= 128 ? "#000000" : "#ffffff";
        }

        /// <summary>What the pages report about the installation's health.</summary>
        public static class SystemHealth
        {
            /// <summary>True when the licence (key, activation or limits) is not valid.</summary>
            public static bool LicenseError => !LicensingInformation.Current.IsValid;
        }
    }
}
