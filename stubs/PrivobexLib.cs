// Replacement for the outside Privobex library's PrivobexLib class: the members the project calls.
// Anyone may add a member that callers use.
using System;
using System.Text;
using System.Threading.Tasks;

namespace Privobex
{
    public static partial class PrivobexLib
    {
        public static string ApplicationName { get; set; }
        public static Version ApplicationVersion { get; set; }
        public static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;
        public static Task CompletedTask => Task.CompletedTask;
        public static Task<object> NullTask { get; } = Task.FromResult<object>(null);
        public static UTF8Encoding UTF8Encoding { get; } = new UTF8Encoding(false);
        public static T[] EmptyArray<T>() => Array.Empty<T>();
        public static TValue GetValueOrDefault<TKey, TValue>(this System.Collections.Generic.Dictionary<TKey, TValue> dictionary, TKey key) => dictionary.TryGetValue(key, out var value) ? value : default;
        public static TValue GetValueOrDefault<TKey, TValue>(this System.Collections.Generic.IDictionary<TKey, TValue> dictionary, TKey key) => dictionary.TryGetValue(key, out var value) ? value : default;
        public static TValue GetValueOrDefault<TKey, TValue>(this System.Collections.Generic.IReadOnlyDictionary<TKey, TValue> dictionary, TKey key) => dictionary.TryGetValue(key, out var value) ? value : default;
        // types that are both IDictionary and IReadOnlyDictionary (else the two above are ambiguous)
        public static TValue GetValueOrDefault<TKey, TValue>(this System.Collections.Generic.SortedList<TKey, TValue> dictionary, TKey key) => dictionary.TryGetValue(key, out var value) ? value : default;
        public static TValue GetValueOrDefault<TKey, TValue>(this System.Collections.Generic.SortedDictionary<TKey, TValue> dictionary, TKey key) => dictionary.TryGetValue(key, out var value) ? value : default;
        public static TValue GetValueOrDefault<TKey, TValue>(this System.Collections.ObjectModel.ReadOnlyDictionary<TKey, TValue> dictionary, TKey key) => dictionary.TryGetValue(key, out var value) ? value : default;
        public static TValue GetValueOrDefault<TKey, TValue>(this System.Collections.Concurrent.ConcurrentDictionary<TKey, TValue> dictionary, TKey key) => dictionary.TryGetValue(key, out var value) ? value : default;

        /// <summary>The member's attribute of type <typeparamref name="T"/> (inherited ones included), or null.</summary>
        public static T GetCustomAttribute<T>(this System.Reflection.MemberInfo member) where T : Attribute => (T)Attribute.GetCustomAttribute(member, typeof(T));

        /// <summary>The plain text of a secure string (null for null).</summary>
        public static string Unprotect(this System.Security.SecureString value)
        {
            if (value == null)
                return null;
            var ptr = System.Runtime.InteropServices.Marshal.SecureStringToGlobalAllocUnicode(value);
            try
            {
                return System.Runtime.InteropServices.Marshal.PtrToStringUni(ptr);
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.ZeroFreeGlobalAllocUnicode(ptr);
            }
        }

        /// <summary>The items as a list sorted by key (a repeated key throws).</summary>
        public static System.Collections.Generic.SortedList<TKey, TValue> ToSortedList<TSource, TKey, TValue>(this System.Collections.Generic.IEnumerable<TSource> source, Func<TSource, TKey> keySelector, Func<TSource, TValue> valueSelector)
        {
            var list = new System.Collections.Generic.SortedList<TKey, TValue>();
            foreach (var item in source)
                list.Add(keySelector(item), valueSelector(item));
            return list;
        }

        /// <summary>Sends the rest of <paramref name="stream"/> as a download named <paramref name="fileName"/>.</summary>
        public static async System.Threading.Tasks.Task TransmitStreamAsync(this System.Web.HttpResponse response, System.IO.Stream stream, string fileName, string contentType = "application/octet-stream")
        {
            response.ContentType = contentType;
            response.AddHeader("Content-Disposition", "attachment; filename=\"" + (fileName ?? "download").Replace("\"", "") + "\"");
            response.BufferOutput = false;
            await stream.CopyToAsync(response.OutputStream).ConfigureAwait(false);
            response.OutputStream.Flush();
        }

        /// <summary>The items as a sorted set.</summary>
        public static System.Collections.Generic.SortedSet<T> ToSortedSet<T>(this System.Collections.Generic.IEnumerable<T> items) => new System.Collections.Generic.SortedSet<T>(items);

        /// <summary>The text HTML-encoded (null stays null).</summary>
        public static string HtmlEncode(this string text) => System.Web.HttpUtility.HtmlEncode(text);

        /// <summary>Copies the rest of the reader's text to the writer.</summary>
        public static void CopyTo(this System.IO.TextReader reader, System.IO.TextWriter writer)
        {
            var buffer = new char[4096];
            int read;
            while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
                writer.Write(buffer, 0, read);
        }

        public static class Util
        {
            public static class JavaScript
            {
                /// <summary>The text escaped for use inside a JavaScript string literal.</summary>
                public static string JsonEncode(object value) => System.Web.HttpUtility.JavaScriptStringEncode(value?.ToString());

                /// <summary>Writes the value as JSON (safe inside a script element).</summary>
                public static void WriteJson(System.IO.TextWriter writer, object value)
                {
                    writer.Write(Newtonsoft.Json.JsonConvert.SerializeObject(value, new Newtonsoft.Json.JsonSerializerSettings { StringEscapeHandling = Newtonsoft.Json.StringEscapeHandling.EscapeHtml }));
                }
            }

            /// <summary>The parts joined, or the empty string when any of them is null or empty.</summary>
            public static string ConcatNE(params string[] values)
            {
                foreach (var v in values)
                {
                    if (string.IsNullOrEmpty(v))
                        return string.Empty;
                }
                return string.Concat(values);
            }
        }
    }
}
