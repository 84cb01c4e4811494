/*
 * Downloads the requested extensions from the configured update feed into the extensions directory
 * in the background, then restarts the service and shuts down the web application so the new files
 * are loaded. Progress goes through its own ILogger implementation. Log keeps the latest message
 * and an error flag, which status pages poll through the static Current instance, and it also
 * raises MessageLogged and forwards to the global logger. Done becomes true when a run ends,
 * whether or not it failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Hosting;
using Privobex.BuildMaster.Den;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Extensions
{
    internal sealed class ExtensionUpdater : ILogger
    {
        /// <summary>
        /// Shared by the install and status pages: one sets it just before starting UpdateAsync,
        /// and the other reads it on each poll; a new install replaces it.
        /// </summary>
        public static ExtensionUpdater Current;

        private string[] extensionNames;

        public ExtensionUpdater(IEnumerable<string> extensionNames)
        {
            // Copied to an array, so later changes to the caller's sequence do not affect the
            // names used by UpdateAsync.
            this.extensionNames = extensionNames.ToArray();
        }

        private static string OtterDenUrl => BuildMasterConfig.Extensions.UpdateFeedUrl;
        private static string ExtensionsPath => BuildMasterConfig.Extensions.ExtensionsPath;

        public bool Done { get; private set; }
        public bool Error { get; private set; }

        public event EventHandler<LogMessageEventArgs> MessageLogged;

        public string LatestMessage { get; private set; }

        public async Task UpdateAsync()
        {
            try
            {
                PrivobexDenClient client = new PrivobexDenClient(OtterDenUrl);

                this.LogDebug("Getting extension metadata from " + client.FeedUrl + "...");
                // Keeps only feed entries whose Name matches a requested name, ignoring case;
                // requested names that are not in the feed are skipped without any message.
                var extensions = (await client.GetExtensionsAsync().ConfigureAwait(false))
                    .Where(e => this.extensionNames.Contains(e.Name, StringComparer.OrdinalIgnoreCase));

                string targetDirectory = ExtensionsPath;

                this.LogDebug("Starting download to " + targetDirectory + "...");
                foreach (var extension in extensions)
                {
                    this.LogInformation("Downloading " + extension.Name + "...");
                    await client.DownloadFileAsync(extension, targetDirectory).ConfigureAwait(false);
                    this.LogDebug(extension.Name + " downloaded.");
                }

                this.LogInformation("Restarting service...");

                await Task.Delay(1000).ConfigureAwait(false);
                // A failed service restart is logged only as a warning, so the run still goes on
                // to shut down the website.
                try
                {
                    RestartService();
                }
                catch (Exception ex)
                {
                    this.LogWarning("Service could not be restarted in a timely manner; you may need to restart the service manually to use the updated extensions. The error is: " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                // Any failure before this point ends the run early: Done is set, but the website
                // shutdown below is skipped.
                this.LogError("Unhandled exception: " + ex);
                this.Done = true;
                return;
            }

            this.LogInformation("Restarting website...");
            await Task.Delay(2000).ConfigureAwait(false);
            HostingEnvironment.InitiateShutdown();

            this.Done = true;
        }

        private static void RestartService() => BuildMasterServiceMessenger.Restart();

        #region ILogger Implementation

        public void Log(MessageLevel logLevel, string message)
        {
            // Only messages at Information level or higher replace LatestMessage, so Debug
            // progress lines never reach pollers. Error and above also set Error, which nothing in
            // this class resets.
            if (logLevel >= MessageLevel.Information)
                this.LatestMessage = message;
            if (logLevel >= MessageLevel.Error)
                this.Error = true;

            var evt = new LogMessageEventArgs(logLevel, message, this.GetType().Name);
            this.MessageLogged?.Invoke(this, evt);
            Logger.Log(evt);
        }

        #endregion
    }
}
