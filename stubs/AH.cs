// Replacement for the outside Privobex library's AH helpers: the members the project calls.
// Anyone may add a member that callers use.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Privobex
{
    public static partial class AH
    {
        /// <summary>The text as a read-only secure string (null for null).</summary>
        public static System.Security.SecureString CreateSecureString(string s)
        {
            if (s == null)
                return null;
            var secure = new System.Security.SecureString();
            foreach (char c in s)
                secure.AppendChar(c);
            secure.MakeReadOnly();
            return secure;
        }

        public static int? ParseInt(this string s) => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : (int?)null;

        /// <summary>The date and time (in the current culture, else invariant), or null when <paramref name="s"/> is not one.</summary>
        public static DateTime? ParseDate(this string s) =>
            DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out var d) || DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d : (DateTime?)null;

        /// <summary>A switch expression: <c>AH.Switch&lt;K, V&gt;(key).Case(k1, v1).Case(k2, v2).Default(v).End()</c>.</summary>
        public static SwitchExpression<TKey, TValue> Switch<TKey, TValue>(TKey key, IEqualityComparer<TKey> comparer = null) => new SwitchExpression<TKey, TValue>(key, comparer);
        /// <summary>The same switch written as <c>key.Switch&lt;TKey, TValue&gt;()</c>.</summary>
        public static SwitchExpression<TKey, TValue> Switch<TKey, TValue>(this TKey key) => new SwitchExpression<TKey, TValue>(key, null);
        /// <summary>The switch written as <c>key.Switch().Case(k1, v1)...</c>: the first case names the value's type.</summary>
        public static SwitchStart<TKey> Switch<TKey>(this TKey key) => new SwitchStart<TKey>(key);

        public sealed class SwitchStart<TKey>
        {
            private readonly TKey key;

            internal SwitchStart(TKey key) => this.key = key;

            public SwitchExpression<TKey, TValue> Case<TValue>(TKey caseKey, TValue caseValue) => new SwitchExpression<TKey, TValue>(this.key, null).Case(caseKey, caseValue);
        }

        public sealed class SwitchExpression<TKey, TValue>
        {
            private readonly TKey key;
            private readonly IEqualityComparer<TKey> comparer;
            private bool matched;
            private TValue value;

            internal SwitchExpression(TKey key, IEqualityComparer<TKey> comparer)
            {
                this.key = key;
                this.comparer = comparer ?? EqualityComparer<TKey>.Default;
            }

            /// <summary>The first case whose key equals the switched key gives the value.</summary>
            public SwitchExpression<TKey, TValue> Case(TKey caseKey, TValue caseValue)
            {
                if (!this.matched && this.comparer.Equals(this.key, caseKey))
                {
                    this.matched = true;
                    this.value = caseValue;
                }
                return this;
            }

            /// <summary>The value when no case matched.</summary>
            public SwitchExpression<TKey, TValue> Default(TValue defaultValue)
            {
                if (!this.matched)
                {
                    this.matched = true;
                    this.value = defaultValue;
                }
                return this;
            }

            /// <summary>The value of the matching case (or the default; the type's default when neither).</summary>
            public TValue End() => this.value;
        }

        /// <summary>A byte count in the largest unit that keeps it at least 1 (e.g. "1.5 MB").</summary>
        public static string FormatSize(long bytes)
        {
            string[] units = { "bytes", "KB", "MB", "GB", "TB" };
            double size = bytes;
            int unit = 0;
            while (Math.Abs(size) >= 1024 && unit < units.Length - 1)
            {
                size /= 1024;
                unit++;
            }
            return unit == 0 ? bytes.ToString(CultureInfo.CurrentCulture) + " bytes" : size.ToString("0.#", CultureInfo.CurrentCulture) + " " + units[unit];
        }

        public static string CoalesceString(params string[] values)
        {
            foreach (var v in values)
            {
                if (!string.IsNullOrEmpty(v))
                    return v;
            }
            return null;
        }

        /// <summary>The first of <paramref name="value"/> and <paramref name="values"/> that is not null or empty.</summary>
        public static string CoalesceString(this string value, params string[] values) => !string.IsNullOrEmpty(value) ? value : CoalesceString(values);
        public static string CoalesceString(string value1, string value2, params string[] values) => CoalesceString(new[] { value1, value2 }) ?? CoalesceString(values);

        public static T? NullIf<T>(T value, T nullValue) where T : struct => EqualityComparer<T>.Default.Equals(value, nullValue) ? (T?)null : value;
        public static T? NullIf<T>(T? value, T nullValue) where T : struct => value == null || EqualityComparer<T>.Default.Equals(value.Value, nullValue) ? null : value;
        public static string NullIf(this string value, string nullValue) => value == nullValue ? null : value;
    }
}
