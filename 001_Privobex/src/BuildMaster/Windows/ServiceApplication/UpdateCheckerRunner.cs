/*
 * Checks for newer BuildMaster and extension versions and stores the results in configuration
 * flags. A checker is built from the stored NextCheck value, and the run stops early when that
 * checker is NeverShowUpdateNotification. Otherwise SoftwareUpdateAvailable is set from the
 * gallery's BuildMaster version. Then the locally loaded extensions are matched by name against
 * the feed's list, and ShowReminder is set from whether any remote version is higher. Each
 * exception is caught and logged as a warning, so a failure partway through leaves any flag not
 * yet written at its earlier value.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Den;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Web.ExtensionDownloader;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    [DisplayName("Update Checker")]
    [Description("Checks for updated versions of BuildMaster and installed extensions.")]
    internal sealed class UpdateCheckerRunner : Privobex.TaskRunnerWithLoupe
    {
        public override TimeSpan? TimedInterval => TimeSpan.FromHours(12);

        public override TimeSpan StartupDelay => TimeSpan.FromSeconds(120);

        protected override async Task RunAsync(System.Threading.CancellationToken cancellationToken, object arguments)
        {
            try
            {
                var checker = UpdateNotificationChecker.CreateFromConfigValue(BuildMasterConfig.Extensions.NextCheck);
                // Returning here skips both the gallery call and the feed call, so neither flag
                // changes.
                if (checker is NeverShowUpdateNotification)
                    return;

                this.LogInformation("Checking for extension and BuildMaster software updates...");

                var updates = await Gallery.GetAvailableUpdatesAsync(true);
                BuildMasterConfig.System.SoftwareUpdateAvailable = checker.ShouldShowReminder(updates.BuildMasterVersion);

                var client = new PrivobexDenClient(BuildMasterConfig.Extensions.UpdateFeedUrl);

                var extensions = ExtensionsManager.GetExtensions();
                var remoteExtensions = await client.GetExtensionsAsync();

                // This is an inner join on Name, so installed extensions missing from the feed,
                // and feed entries not installed, drop out. For example, local 1.2 with remote 1.3
                // is kept, while an equal or lower remote version is not. Duplicate names give one
                // pair per match.
                var updatedExtensions = (from e in extensions
                                         join d in remoteExtensions on e.Name equals d.Name
                                         where d.Version > e.LoadResult.Version
                                         select (e: e, d: d))
                                        .ToList();

                if (updatedExtensions.Any())
                {
                    BuildMasterConfig.Extensions.ShowReminder = true;

                    foreach (var e in updatedExtensions)
                    {
                        this.LogInformation($"Installed extension '{e.e.Name}' (v{e.e.LoadResult.Version}) has an update available (v{e.d.Version})");
                    }
                }
                else
                {
                    BuildMasterConfig.Extensions.ShowReminder = false;
                    this.LogInformation("All extensions are up-to-date.");
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged, not the stack trace, and the exception is not
                // rethrown, so RunAsync completes normally.
                Logger.Warning(ex.Message);
            }
        }
    }
}
