/*
 * Shows how the installed version compares with the latest one reported by the extension gallery,
 * and lets an administrator choose when update notifications appear. CreateChildControlsAsync
 * clears the stored update-available flag, queries the gallery and wraps the result in
 * UpdateSummary. The summary's GalleryAvailable, NewerVersionAvailable and MessageHtml decide
 * which of three info boxes is visible and what it says. A drop-down lists the four notification
 * checkers; saving stores the chosen checker's config value and reloads the page. UpdateSummary
 * classifies the version gap as major, minor or maintenance.
 */
using System;
using System.Collections.Immutable;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration
{
    [PageTitle("BuildMaster Updates and Notification Settings")]
    [Privobex.Security.SecuredTaskRequired(Privobex.Security.BuildMasterSecuredTask.ManageSysSettings)]
    [CanonicalUrl("/administration/updates")]
    internal sealed class UpdatesPage : BuildMasterSimplePage
    {
        /// <summary>
        /// Optional argument read from the query string; BuildUrl passes it through as given.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string ReturnUrl { get; set; }

        public static string BuildUrl(string returnUrl = null)
        {
            return BuildUrl<UpdatesPage>(
                Arg("ReturnUrl", returnUrl)
            );
        }

        protected override async Task CreateChildControlsAsync()
        {
            // Clears the flag before the gallery is queried, so visiting the page dismisses it
            // even if the query then throws.
            BuildMasterConfig.System.SoftwareUpdateAvailable = false;

            var extensions = await ExtensionDownloader.Gallery.GetAvailableUpdatesAsync(true, true, null);
            // A gallery result that cannot be read leaves GalleryAvailable false inside
            // UpdateSummary rather than failing the page.
            var summary = new UpdateSummary(extensions);

            // Shown only when the gallery gave no usable version, and points the user to the
            // release notes instead.
            var notAvailable = new InfoBox
            {
                BoxType = InfoBoxType.Warning,
                Visible = !summary.GalleryAvailable,
                Controls = 
                {
                    new P(
                        "The BuildMaster update service could not be contacted. You may visit ",
                        new A("vendor.example/buildmaster/release-notes")
                        {
                            Href = "https://vendor.example/buildmaster/release-notes?utm_source=buildmaster&utm_medium=noconnect&utm_campaign=bminternal5"
                        },
                        " to find the latest version of BuildMaster."
                    )
                }
            };

            var ddlReminder = new Select { ID = "ddlReminder" };
            var allUpdateOptions = new UpdateNotificationChecker[]
            {
                new ImmediatelyShowUpdateNotification(),
                new MinorVersionUpdateNotification(),
                new MajorVersionUpdateNotification(),
                new NeverShowUpdateNotification()
            };
            // Each option's text is the checker's Description and its value is the ConfigValue, so
            // stored settings and option values are the same strings.
            foreach (var checker in allUpdateOptions)
            {
                ddlReminder.Items.Add(new Option(checker.Description, checker.ConfigValue));
            }
            // Turns the stored setting into a checker and selects its canonical value, so the
            // drop-down and the info box below describe the same setting.
            var nextCheck = UpdateNotificationChecker.CreateFromConfigValue(BuildMasterConfig.Extensions.NextCheck);
            ddlReminder.SelectedValue = nextCheck.ConfigValue;

            var btnSaveSchedule = new PostBackButtonLink(
                "Save Notification Setting",
                () =>
                {
                    // Round-trips the posted value through CreateFromConfigValue, so the stored
                    // value is always a checker's own ConfigValue and never the raw posted text.
                    BuildMasterConfig.Extensions.NextCheck = UpdateNotificationChecker.CreateFromConfigValue(ddlReminder.SelectedValue).ConfigValue;
                    // Redirects so the info box is rebuilt with the new setting; BuildUrl() is
                    // called without a return address.
                    this.RedirectAndCompleteRequest(BuildUrl());
                }
            );

            var ctlNotificationSchedule = new Div(
                new InfoBox(
                    InfoBoxType.Information,
                    new P("Update checking is configured as: \"" + nextCheck.Description + "\"."),
                    new P("You can specify when you want to be alerted of new BuildMaster software updates.")
                ),
                new SlimFormField("Next notification:", ddlReminder),
                new ActionButtonContainer(btnSaveSchedule)
            );

            // Shown only when the gallery answered and reported a newer version. The && keeps
            // NewerVersionAvailable from being read when LatestVersion was never set. The
            // what's-new link passes the installed version as major.minor.build.
            var upToDate = new InfoBox
            {
                BoxType = InfoBoxType.Warning,
                Visible = summary.GalleryAvailable && summary.NewerVersionAvailable,
                Controls =
                {
                    new P(new LiteralHtml(summary.MessageHtml)),
                    new ActionButtonContainer(
                        new ButtonLink
                        {
                            InnerText ="See What's New",
                            Href = "https://my.vendor.example/buildmaster/update?from=" + summary.InstalledVersion.ToString(3),
                            Target = "_blank"
                        },
                        new ButtonLink
                        {
                            InnerText ="Download Update",
                            Href = "https://vendor.example/buildmaster/download"
                        }
                    )
                }
            };

            // Shown when the gallery answered and nothing newer exists, including when the
            // installed version is ahead of the gallery's.
            var newerVersion = new InfoBox
            {
                BoxType = InfoBoxType.Success,
                Visible = summary.GalleryAvailable && !summary.NewerVersionAvailable,
                Controls =
                {
                    new P(new LiteralHtml(summary.MessageHtml)),
                }
            };

            // Exactly one version box is visible: notAvailable when the gallery failed, otherwise
            // upToDate or newerVersion depending on NewerVersionAvailable.
            this.MainContent.Add(
                new BreadcrumbBanner
                {
                    { "Admin", AdministrationOverviewPage.BuildUrl() },
                    { this.Title, string.Empty }
                },
                new ContentContainer(
                    notAvailable,
                    upToDate,
                    newerVersion,
                    new Div(ctlNotificationSchedule)
                )
            );
        }

        /// <summary>
        /// Compares the running assembly's version with the version reported by the gallery and
        /// supplies the text shown on the page.
        /// </summary>
        private sealed class UpdateSummary
        {
            public UpdateSummary(ExtensionDownloader.Gallery.UpdateInfo updates)
            {
                // The installed version is the version of the assembly that contains
                // BuildMasterConfig.
                this.InstalledVersion = typeof(BuildMasterConfig).Assembly.GetName().Version;

                // Any exception while reading the reported version, such as from a null result,
                // sets GalleryAvailable to false and leaves LatestVersion null.
                try
                {
                    this.LatestVersion = updates.BuildMasterVersion;
                    this.GalleryAvailable = true;
                }
                catch
                {
                    this.GalleryAvailable = false;
                }
            }

            public bool GalleryAvailable { get; }
            public Version InstalledVersion { get; }
            public Version LatestVersion { get; }
            public Exception LoadException { get; }
            /// <summary>
            /// Chooses between the newer-version text, which is followed by the version-type
            /// explanation, and the up-to-date text. Versions print in three parts, such as 6.2.5.
            /// </summary>
            public string MessageHtml
            {
                get
                {
                    if (this.NewerVersionAvailable)
                    {
                        return $"There is a newer version of BuildMaster available for download. The latest version is <b>{LatestVersion.ToString(3)}</b>, but you have <b>{InstalledVersion.ToString(3)}</b> installed. {this.VersionTypeMessageHtml}";
                    }
                    else
                    {
                        return $"BuildMaster is currently up to date. The latest version is <b>{InstalledVersion.ToString(3)}</b>, which is exactly the same as the version running.";
                    }
                }
            }
            /// <summary>
            /// Maps Type to an explanation; NoUpdates has no case of its own and falls to the
            /// default message.
            /// </summary>
            public string VersionTypeMessageHtml => AH.Switch<VersionType, string>(this.Type)
                .Case(VersionType.Major, @"This upgrade is a Major version upgrade. Major version upgrades introduce breaking API/SDK changes, major database changes, and possible sweeping UI and functionality updates.")
                .Case(VersionType.Minor, @"This upgrade is a Minor version upgrade. Minor versions introduce new features but typically do not introduce breaking API changes, and may contain backwards-incompatible database changes.")
                .Case(VersionType.Maintenance, @"This upgrade is a maintenance version upgrade. Maintenance versions do not introduce API breaking changes and are typically used to fix bugs. Occasionally, new and possibly hidden features and database changes may be added, but they are backwards compatible with previous maintenance versions. It is only recommended to upgrade to this version if the following release notes affect your use of BuildMaster.")
                .Default("The update checker could not determine the type of version change.")
                .End();
            /// <summary>
            /// Checks major, then minor, then build, and returns at the first part that is higher.
            /// For example, installed 6.1.4 against latest 6.1.7 gives Maintenance, and 6.1.4
            /// against 6.2.0 gives Minor.
            /// </summary>
            public VersionType Type
            {
                get
                {
                    if (this.LatestVersion.Major > this.InstalledVersion.Major) return VersionType.Major;
                    if (this.LatestVersion.Minor > this.InstalledVersion.Minor) return VersionType.Minor;
                    if (this.LatestVersion.Build > this.InstalledVersion.Build) return VersionType.Maintenance;
                    return VersionType.NoUpdates;
                }
            }
            public bool NewerVersionAvailable => this.LatestVersion > this.InstalledVersion;

            public enum VersionType
            {
                Major,
                Minor,
                Maintenance,
                NoUpdates
            }
        }
    }
}
