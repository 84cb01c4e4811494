/*
 * Gives typed access to settings stored as key-value rows in the database. Each nested class is a
 * section, and each property passes its own name through CallerMemberName to Get or Set, so
 * Smtp.Port reads and writes the key "Smtp.Port". Reads go through GetCache, which loads the whole
 * table into a dictionary; inside a web request it keeps that dictionary in HttpContext.Items for
 * the rest of the request. Outside a request every read queries the database. Writes go straight
 * to the database and drop the request's cached copy.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Web;
using Privobex.BuildMaster.Data;

namespace Privobex.BuildMaster
{
    /// <summary>
    /// The product's settings, stored in the database's Configuration table under "Section.Property"
    /// (defaults seeded by the schema), read once a web request (outside one, as in the service, at
    /// each read), so that a value saved by the web application or the service is the one used next.
    /// </summary>
    public static partial class BuildMasterConfig
    {
        /// <summary>Forgets the values read in this request; the next read reads them again.</summary>
        public static void InvalidateCache() => HttpContext.Current?.Items.Remove(typeof(BuildMasterConfig));

        /// <summary>
        /// Returns the cached dictionary itself, not a copy, so within one request each call gives
        /// the same instance.
        /// </summary>
        public static IReadOnlyDictionary<string, string> GetAllValues() => GetCache();

        /// <summary>
        /// A missing key gives null, which Get treats like an empty value.
        /// </summary>
        public static string GetValue(string key) => GetCache().TryGetValue(key, out var value) ? value : null;

        public static void SetValue(string key, string value)
        {
            DB.Configuration_SetValue(key, value);
            // Dropping the cache lets a later read in the same request see the value just saved.
            InvalidateCache();
        }

        private static Dictionary<string, string> GetCache()
        {
            // Outside a request items is null, so a new dictionary is loaded on each call. Keys
            // compare ignoring case, so "smtp.port" finds "Smtp.Port".
            var items = HttpContext.Current?.Items;
            var values = items?[typeof(BuildMasterConfig)] as Dictionary<string, string> ?? DB.Configuration_GetValues().ToDictionary(v => v.Key_Name, v => v.Value_Text, StringComparer.OrdinalIgnoreCase);
            if (items != null)
                items[typeof(BuildMasterConfig)] = values;
            return values;
        }

        /// <summary>
        /// The compiler fills name with the calling property's name, which is why every accessor
        /// below calls Get and Set without it.
        /// </summary>
        private static T Get<T>(string section, T defaultValue = default, [CallerMemberName] string name = null)
        {
            string text;
            try
            {
                text = GetValue(section + "." + name);
            }
            catch (DbException)
            {
                // the database can't be reached: the default (the service starts and reports it)
                return defaultValue;
            }
            // A missing or empty value gives the default, so an empty string can't be stored apart
            // from an unset one: Get<string> returns null for both.
            if (string.IsNullOrEmpty(text))
                return defaultValue;

            // Nullable types convert with their underlying type's converter, so an int? setting
            // reads "5" as 5.
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            // Lists split on newlines or semicolons: a;b, then a blank line, then c gives a, b and
            // c. Empty entries are dropped before trimming, so "a; ;b" keeps an empty middle
            // entry.
            if (type == typeof(string[]))
                return (T)(object)text.Split(new[] { '\n', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray();
            try
            {
                // Text is converted with the invariant culture; text that fails, such as "abc" for
                // Smtp.Port, gives the default, 25.
                return (T)TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        private static void Set<T>(string section, T value, [CallerMemberName] string name = null)
        {
            string text;
            // A null value is saved as null, which reads back as the default.
            if (value == null)
                text = null;
            else if (value is string[] list)
                text = string.Join("\n", list);
            else
                text = TypeDescriptor.GetConverter(typeof(T)).ConvertToInvariantString(value);
            // The value is saved under the same Section.Property key that Get reads.
            SetValue(section + "." + name, text);
        }

        public static class Web
        {
            private const string S = nameof(Web);
            /// <summary>
            /// A default given to Get applies whenever the value is missing, empty or unreadable,
            /// or the database can't be reached. A read can't tell these cases from a stored value
            /// equal to the default.
            /// </summary>
            public static int UserDirectoryId { get => Get(S, 1); set => Set(S, value); }
            public static bool IntegratedAuthenticationEnabled { get => Get<bool>(S); set => Set(S, value); }
            public static bool LoadBalancingMode { get => Get<bool>(S); set => Set(S, value); }
            public static bool RestartRequested { get => Get<bool>(S); set => Set(S, value); }
            public static bool IgnoreServiceWarning { get => Get<bool>(S); set => Set(S, value); }
            public static bool CustomErrorPageEnabled { get => Get<bool>(S); set => Set(S, value); }
        }

        public static class Service
        {
            private const string S = nameof(Service);
            public static string Name { get => Get<string>(S); set => Set(S, value); }
            public static bool HighAvailabilityMode { get => Get<bool>(S); set => Set(S, value); }
            public static bool CrashOnDbFailure { get => Get<bool>(S); set => Set(S, value); }
            /// <summary>
            /// This is a key apart from Web.RestartRequested: the section prefix keeps the two
            /// apart.
            /// </summary>
            public static bool RestartRequested { get => Get<bool>(S); set => Set(S, value); }
            public static bool DelayExecutionsWhenRestartRequested { get => Get<bool>(S); set => Set(S, value); }
            public static string MessengerEndpoint { get => Get<string>(S); set => Set(S, value); }
            /// <summary>
            /// Get&lt;int&gt; with no default gives 0 when the value is unset.
            /// </summary>
            public static int FailoverStaleTimer { get => Get<int>(S); set => Set(S, value); }
            public static int FailoverHeartbeat { get => Get<int>(S); set => Set(S, value); }
        }

        public static class Diagnostics
        {
            private const string S = nameof(Diagnostics);
            public static int CeipEnabled { get => Get<int>(S); set => Set(S, value); }
            public static int MinimumLogLevel { get => Get<int>(S); set => Set(S, value); }
        }

        public static class Extensions
        {
            private const string S = nameof(Extensions);
            public static string ExtensionsPath { get => Get<string>(S); set => Set(S, value); }
            public static string CommonCachePath { get => Get<string>(S); set => Set(S, value); }
            public static string BuiltInExtensionsPath { get => Get<string>(S); set => Set(S, value); }
            public static string UpdateFeedUrl { get => Get<string>(S); set => Set(S, value); }
            public static string NextCheck { get => Get<string>(S); set => Set(S, value); }
            public static bool ShowReminder { get => Get<bool>(S); set => Set(S, value); }
        }

        /// <summary>
        /// This nested class named System hides the System namespace inside BuildMasterConfig,
        /// which is why BasePath below writes global::System.
        /// </summary>
        public static class System
        {
            private const string S = nameof(System);
            public static bool SoftwareUpdateAvailable { get => Get<bool>(S); set => Set(S, value); }
        }

        public static class Retention
        {
            private const string S = nameof(Retention);
            public static int KeepLastSystemExecutionCount { get => Get<int>(S); set => Set(S, value); }
        }

        public static class Proxy
        {
            private const string S = nameof(Proxy);
            public static bool Enabled { get => Get<bool>(S); set => Set(S, value); }
            public static bool UseDefault { get => Get<bool>(S); set => Set(S, value); }
            public static string Host { get => Get<string>(S); set => Set(S, value); }
            public static int Port { get => Get<int>(S); set => Set(S, value); }
            public static string UserName { get => Get<string>(S); set => Set(S, value); }
            public static string Password { get => Get<string>(S); set => Set(S, value); }
            public static bool BypassOnLocal { get => Get<bool>(S); set => Set(S, value); }
            public static string[] BypassUrls { get => Get<string[]>(S); set => Set(S, value); }

            /// <summary>
            /// The proxy the settings describe: none when disabled, the system's when UseDefault.
            /// </summary>
            public static IWebProxy CreateFromConfig()
            {
                // Enabled is checked first, so UseDefault and the explicit host settings are
                // ignored while the proxy is disabled.
                if (!Enabled)
                    return null;
                if (UseDefault)
                    return WebRequest.GetSystemWebProxy();

                // Empty strings are removed because a blank entry in BypassUrls can read back as
                // an empty string; no list at all gives an empty bypass list.
                var proxy = new WebProxy(Host, Port) { BypassProxyOnLocal = BypassOnLocal, BypassList = BypassUrls?.Where(u => u != "").ToArray() ?? new string[0] };
                // Credentials are set only when there is a user name; the password may be null.
                if (!string.IsNullOrEmpty(UserName))
                    proxy.Credentials = new NetworkCredential(UserName, Password);
                return proxy;
            }
        }

        public static class Smtp
        {
            private const string S = nameof(Smtp);
            public static string Host { get => Get<string>(S); set => Set(S, value); }
            public static int Port { get => Get(S, 25); set => Set(S, value); }
            public static string FromAddress { get => Get<string>(S); set => Set(S, value); }
            public static string UserName { get => Get<string>(S); set => Set(S, value); }
            public static string Password { get => Get<string>(S); set => Set(S, value); }
            public static bool SslEnabled { get => Get<bool>(S); set => Set(S, value); }
        }

        public static class Licensing
        {
            private const string S = nameof(Licensing);
            public static string Key { get => Get<string>(S); set => Set(S, value); }
            public static string ActivationCode { get => Get<string>(S); set => Set(S, value); }
        }

        public static class Onboarding
        {
            private const string S = nameof(Onboarding);
            public static bool HideGettingStartedOnHomePage { get => Get<bool>(S); set => Set(S, value); }
            public static bool FreeBookModalOpened { get => Get<bool>(S); set => Set(S, value); }
            public static bool OnboardingComplete { get => Get<bool>(S); set => Set(S, value); }
            public static string TutorialApplicationName { get => Get<string>(S); set => Set(S, value); }
        }

        public static class ServiceUrls
        {
            private const string S = nameof(ServiceUrls);
            public static string PrivobexNewsRss { get => Get<string>(S); set => Set(S, value); }
        }

        public static class InfrastructureSync
        {
            private const string S = nameof(InfrastructureSync);
            public static bool Enabled { get => Get<bool>(S); set => Set(S, value); }
            public static bool ShowBanner { get => Get<bool>(S); set => Set(S, value); }
            public static string SecureResourceName { get => Get<string>(S); set => Set(S, value); }
            public static bool DryRun { get => Get<bool>(S); set => Set(S, value); }
        }

        public static class Artifacts
        {
            private const string S = nameof(Artifacts);
            /// <summary>Where build artifacts are stored (an application's setting may override it).</summary>
            public static Privobex.BuildMaster.Applications.ArtifactStorageMode Mode { get => Get(S, Privobex.BuildMaster.Applications.ArtifactStorageMode.FileSystem); set => Set(S, value); }
            /// <summary>The folder of artifacts stored on disk.</summary>
            public static string BasePath { get => Get(S, global::System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Privobex", "BuildMaster", "Artifacts")); set => Set(S, value); }
            /// <summary>The secure resource (an asset directory) of artifacts stored in an asset directory.</summary>
            public static string SecureResourceName { get => Get<string>(S); set => Set(S, value); }
        }

        public static class Legacy
        {
            private const string S = nameof(Legacy);
            /// <summary>Whether the legacy deployables feature is shown.</summary>
            public static bool Deployables { get => Get<bool>(S); set => Set(S, value); }
        }

        public static class Agents
        {
            private const string S = nameof(Agents);
            public static string InstanceId { get => Get<string>(S); set => Set(S, value); }
            /// <summary>Whether the service listens for incoming (pull) agent connections.</summary>
            public static bool ListenerEnabled { get => Get<bool>(S); set => Set(S, value); }
            public static int ListenerPort { get => Get(S, 46336); set => Set(S, value); }
            public static string ListenerCertificateThumbprint { get => Get<string>(S); set => Set(S, value); }
            /// <summary>Whether the file browser keeps to the folders a server's settings allow.</summary>
            public static bool EnforceServerRestrictions { get => Get<bool>(S); set => Set(S, value); }
        }
    }
}
