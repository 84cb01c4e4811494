/*
 * Holds the machine settings needed before the database can be reached; each property starts at a
 * built-in default, and Reload overwrites it from the XML file at ConfigPath. Initialize loads the
 * file once per process under a lock, retrying on a later call if a load threw, while Reload can
 * be called directly to read the file again. Reload also copies the messenger endpoint and key and
 * the encryption key into other static configuration, so that configuration only reflects the file
 * after a load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Privobex.BuildMaster
{
    /// <summary>
    /// The machine's settings that are needed before the database can be reached: one XML file whose
    /// path is the BUILDMASTER_CONFIG environment variable, or <see cref="DefaultPath"/>.
    /// </summary>
    /// <example>
    /// &lt;BuildMasterConfig&gt;
    ///   &lt;ConnectionString&gt;Host=localhost;Database=buildmaster;Username=buildmaster;Password=buildmaster&lt;/ConnectionString&gt;
    ///   &lt;WebServer Enabled="true" Urls="http://localhost:8622/" /&gt;
    ///   &lt;Messenger Endpoint="tcp://127.0.0.1:4242" Key="..." /&gt;
    ///   &lt;EncryptionKey&gt;...&lt;/EncryptionKey&gt; (the key of stored secrets; without it, the machine's key)
    /// &lt;/BuildMasterConfig&gt;
    /// </example>
    public static class SharedConfig
    {
        public const string PathVariable = "BUILDMASTER_CONFIG";
        public const string DefaultConnectionString = "Host=localhost;Database=buildmaster;Username=buildmaster;Password=buildmaster";
        public const string DefaultMessengerEndpoint = "tcp://127.0.0.1:4242";

        private static readonly object initLock = new object();
        private static bool initialized;

        public static string DefaultPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Privobex", "SharedConfig", "BuildMaster.config");
        /// <summary>
        /// An unset or empty environment variable falls back to DefaultPath.
        /// </summary>
        public static string ConfigPath => Environment.GetEnvironmentVariable(PathVariable) is string p && p != "" ? p : DefaultPath;

        public static string ConnectionString { get; private set; } = DefaultConnectionString;
        public static bool WebServerEnabled { get; private set; } = true;
        public static IReadOnlyList<string> WebServerUrls { get; private set; } = new[] { "http://localhost:8622/" };
        public static string MessengerEndpoint { get; private set; } = DefaultMessengerEndpoint;
        public static string MessengerKey { get; private set; }

        /// <summary>
        /// Reads the file once; a missing file leaves the defaults.
        /// </summary>
        public static void Initialize()
        {
            // The flag is checked inside the lock, so concurrent first callers wait for one load
            // instead of each reading the file.
            lock (initLock)
            {
                if (initialized)
                    return;

                Reload();
                initialized = true;
            }
        }

        public static void Reload()
        {
            var path = ConfigPath;
            // A missing file returns before anything is assigned, so the current values stay (the
            // defaults on first load) and the messenger and encryption settings below are left
            // untouched.
            if (!File.Exists(path))
                return;

            var root = XDocument.Load(path).Root;
            // An absent element converts to null and takes the default; an element that is present
            // but empty yields "" and is kept.
            ConnectionString = (string)root.Element("ConnectionString") ?? DefaultConnectionString;
            var web = root.Element("WebServer");
            // The web server stays enabled unless Enabled parses as false; a missing or
            // unparseable value such as "yes" leaves it on.
            WebServerEnabled = !bool.TryParse((string)web?.Attribute("Enabled"), out bool enabled) || enabled;
            // "a; ;b" splits, trims and drops the blank entry to give two URLs; an attribute that
            // yields no entries falls back to the single default URL.
            var urls = ((string)web?.Attribute("Urls"))?.Split(';').Select(u => u.Trim()).Where(u => u != "").ToArray();
            WebServerUrls = urls?.Length > 0 ? urls : new[] { "http://localhost:8622/" };
            var messenger = root.Element("Messenger");
            MessengerEndpoint = (string)messenger?.Attribute("Endpoint") ?? DefaultMessengerEndpoint;
            // The key has no default, so a missing attribute sets null and replaces any key from
            // an earlier load.
            MessengerKey = (string)messenger?.Attribute("Key");
            Privobex.ServiceMessaging.MessengerConfig.Endpoint = MessengerEndpoint;
            Privobex.ServiceMessaging.MessengerConfig.Key = MessengerKey;
            // A missing EncryptionKey element sets null here as well.
            Privobex.Security.EncryptionKey.ConfiguredKey = (string)root.Element("EncryptionKey");
            initialized = true;
        }
    }
}
