using System;
using System.Globalization;
using Privobex.BuildMaster.Licensing;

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
        Local
    }

    /// <summary>Formatting helpers of the web pages.</summary>
    internal static class WUtil
    {
        /// <summary>
        /// The UTC date <paramref name="utcDate"/> in the server's local time, as <paramref name="format"/>
        /// says; null gives null.
        /// </summary>
        public static string FormatUtcDateTime(DateTime? utcDate, DateTimeFormat format = DateTimeFormat.Default)
        {
            if (utcDate == null)
                return null;

            var local = DateTime.SpecifyKind(utcDate.Value, DateTimeKind.Utc).ToLocalTime();
            switch (format)
            {
                case DateTimeFormat.Detailed:
                    return local.ToString("G", CultureInfo.CurrentCulture);
                case DateTimeFormat.Local:
                    return local.ToString("f", CultureInfo.CurrentCulture);
                default:
                    return local.ToString("g", CultureInfo.CurrentCulture);
            }
        }

        /// <summary>Black or white, whichever reads better on the background color "#rrggbb" (or "#rgb").</summary>
        public static string GetContrastingTextColor(string backgroundColor)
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
