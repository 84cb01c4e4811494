/*
 * Runs as a Windows-style service that hosts the web application in an integrated HTTP server. The
 * single instance builds a server configuration when it starts and disposes of the server when it
 * stops. The configuration takes its listening prefixes from IntegratedWebServerConfig and its
 * content root from a search near the executable. Startup throws if no prefix is configured or no
 * web application folder is found.
 */
using System;
using System.IO;
using Privobex.Diagnostics;
using Privobex.Web.Server;

using Privobex.BuildMaster.Web;
using System.Security.Principal;
using Privobex.Web;
using Privobex.WindowsServices;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    internal sealed class BuildMasterWebServer : PrivobexService
    {

        /// <summary>
        /// The constructor is private, so this is the only instance.
        /// </summary>
        public static BuildMasterWebServer Instance { get; } = new BuildMasterWebServer();

        private IntegratedServer webServer;

        private BuildMasterWebServer()
        {
        }

        public override string Name => $"{GetServiceName()}";
        public override string FriendlyName => $"{GetFriendlyServiceName()}";
        public override string Description => $"{GetServiceDescription()}";

        public static string GetServiceName()
        {
            return "INEDOBMWEBSRV";
        }

        public static string GetFriendlyServiceName()
        {
            return "BuildMaster Web Server";
        }

        public static string GetServiceDescription()
        {
            return "Hosts the BuildMaster web application.";
        }

        protected override void OnStart()
        {
            // If building the configuration throws, no server is created and the service fails to
            // start.
            this.webServer = IntegratedServer.Create(GetWebServerConfig());
            this.webServer.Start();
        }

        protected override void OnStop()
        {
            // Stop, then dispose, then clear the field, so a later start creates a fresh server.
            this.webServer.Stop();
            this.webServer.Dispose();
            this.webServer = null;
        }

        private static WebServerConfiguration GetWebServerConfig()
        {
            var config = new WebServerConfiguration
            {
                VirtualPath = "/",
                PhysicalPath = GetCanonicalWebAppPath(),
                UseDefaultPages = false,

                AllowSetHeaderWwwAuthenticate = true,
                AuthenticationSchemeSelectorDelegate = IntegratedServerAuthenticator.BuildMasterAuthenticationSchemeSelector
            };

            foreach (var prefix in IntegratedWebServerConfig.Prefixes)
            {
                // Blank entries are skipped rather than parsed.
                if (!string.IsNullOrEmpty(prefix))
                    config.Prefixes.Add(WebServerConfiguration.WebServerPrefix.Parse(prefix));
            }
            // Checked after filtering, so a list made only of blank prefixes fails here as well.
            if (config.Prefixes.Count == 0)
                throw new InvalidOperationException("No server prefixes specified; web server cannot start.");

            return config;
        }
        private static string GetCanonicalWebAppPath()
        {
            // A candidate is accepted only if it resolves, relative to the executable's base
            // directory, to an existing folder that contains Web.config. Each attempt is printed
            // to the console to help diagnose startup failures.
            string testPath(string pathToTest)
            {
                var fullPath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, pathToTest));
                Console.WriteLine($"Looking for web app at: " + fullPath);
                if (Directory.Exists(fullPath) && File.Exists(Path.Combine(fullPath, "Web.config")))
                {
                    return fullPath;
                }

                return null;
            }

            // On Windows, a base directory of X\Service\ tries X\Web first and then X\WebApp.
            // Other platforms try only ../web.
            var p = PrivobexLib.IsWindows
                ? (
                    testPath("..\\Web")
                    ?? testPath("..\\WebApp"))
                : testPath("../web");

            return p
                ?? throw new InvalidOperationException("Cannot find web application path.");
        }
    }
}
