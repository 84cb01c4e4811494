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
    }
}
