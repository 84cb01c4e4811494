// Replacement for the outside Privobex.Web.Server library: the settings of the integrated web server.
using System;
using System.Collections.Generic;
using System.Net;

namespace Privobex.Web.Server
{
    /// <summary>
    /// Settings of an <see cref="IntegratedServer"/>: where the ASP.NET application lives and which
    /// URL prefixes the listener answers.
    /// </summary>
    public sealed class WebServerConfiguration
    {
        public string VirtualPath { get; set; } = "/";
        public string PhysicalPath { get; set; }
        /// <summary>When true, a request for a folder is served by its default page, if it has one.</summary>
        public bool UseDefaultPages { get; set; }
        /// <summary>When true, the application may send its own WWW-Authenticate response headers.</summary>
        public bool AllowSetHeaderWwwAuthenticate { get; set; }
        public AuthenticationSchemeSelector AuthenticationSchemeSelectorDelegate { get; set; }
        public List<WebServerPrefix> Prefixes { get; } = new List<WebServerPrefix>();

        /// <summary>
        /// A URL prefix for the listener: scheme, host (a name, or * / + for every address), port and path.
        /// </summary>
        [Serializable]
        public sealed class WebServerPrefix
        {
            private WebServerPrefix(string scheme, string host, int port, string path)
            {
                this.Scheme = scheme;
                this.Host = host;
                this.Port = port;
                this.Path = path;
            }

            public string Scheme { get; }
            public string Host { get; }
            public int Port { get; }
            public string Path { get; }

            /// <summary>
            /// Parses a prefix such as "http://localhost:8622/" or "http://*:8622/". The port defaults to
            /// the scheme's port, and the path always ends with a slash.
            /// </summary>
            public static WebServerPrefix Parse(string s)
            {
                if (string.IsNullOrWhiteSpace(s))
                    throw new ArgumentNullException(nameof(s));

                s = s.Trim();
                int schemeEnd = s.IndexOf("://", StringComparison.Ordinal);
                if (schemeEnd <= 0)
                    throw new FormatException($"Invalid web server prefix \"{s}\": expected scheme://host[:port]/path.");

                var scheme = s.Substring(0, schemeEnd).ToLowerInvariant();
                if (scheme != "http" && scheme != "https")
                    throw new FormatException($"Invalid web server prefix \"{s}\": the scheme must be http or https.");

                var rest = s.Substring(schemeEnd + 3);
                int pathStart = rest.IndexOf('/');
                var hostPort = pathStart < 0 ? rest : rest.Substring(0, pathStart);
                var path = pathStart < 0 ? "/" : rest.Substring(pathStart);
                if (!path.EndsWith("/", StringComparison.Ordinal))
                    path += "/";

                string host = hostPort;
                int port = scheme == "https" ? 443 : 80;
                int colon = hostPort.LastIndexOf(':');
                if (colon >= 0 && hostPort.IndexOf(']', colon) < 0)
                {
                    host = hostPort.Substring(0, colon);
                    if (!int.TryParse(hostPort.Substring(colon + 1), out port) || port <= 0 || port > 65535)
                        throw new FormatException($"Invalid web server prefix \"{s}\": invalid port.");
                }

                if (host.Length == 0)
                    throw new FormatException($"Invalid web server prefix \"{s}\": no host.");

                return new WebServerPrefix(scheme, host, port, path);
            }

            public override string ToString() => $"{this.Scheme}://{this.Host}:{this.Port}{this.Path}";
        }
    }
}
