// Replacement for the outside Privobex library's AH helpers: the members the project calls.
// Anyone may add a member that callers use.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Privobex
{
    public static partial class AH
    {
        public static int? ParseInt(string s) => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : (int?)null;

        public static string CoalesceString(params string[] values)
        {
            foreach (var v in values)
            {
                if (!string.IsNullOrEmpty(v))
                    return v;
            }
            return null;
        }

        public static T? NullIf<T>(T value, T nullValue) where T : struct => EqualityComparer<T>.Default.Equals(value, nullValue) ? (T?)null : value;
        public static T? NullIf<T>(T? value, T nullValue) where T : struct => value == null || EqualityComparer<T>.Default.Equals(value.Value, nullValue) ? null : value;
        public static string NullIf(string value, string nullValue) => value == nullValue ? null : value;
    }
}
