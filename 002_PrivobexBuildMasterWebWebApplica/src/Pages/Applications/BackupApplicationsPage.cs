/*
 * Shows a modal page for backing up selected applications to a chosen package source. Application
 * names from the cache fill a tag box, which can be preset from the ApplicationId query argument.
 * A package source picker can be preset from PackageSourceId. On click, the handler maps the
 * selected names back to ids and builds an ExportApplicationExecution with history and a
 * time-based version. It queues that as a manual execution, then closes the modal and opens the
 * execution's progress page.
 */
using System.Linq;
using Privobex.BuildMaster.Applications.ImportExport;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.Packages;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.BuildMaster.Web.WebApplication.Pages.SecureResources;
using Privobex.Data;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications
{
    [PageTitle("Backup Applications")]
    [CanonicalUrl("/backup-application")]
    [ModalPage(MinimumWidth = 650, MinimumHeight = 400)]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageApplications)]
    internal sealed class BackupApplicationsPage : BuildMasterSimplePage
    {
        /// <summary>
        /// If this id is not in the application cache, the tag box starts empty instead of failing.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? ApplicationId { get; set; }
        /// <summary>
        /// This only presets the picker. The click handler reads the picker's live selection.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? PackageSourceId { get; set; }
        public static string BuildUrl(int? applicationId = null, int? packageSourceId = null)
        {
            return HttpArgumentProvider.BuildUrl<BackupApplicationsPage>(Arg("ApplicationId", applicationId), Arg("PackageSourceId", packageSourceId));
        }

        protected override void CreateChildControls()
        {
            // The list is keyed by application id, with the name as its value. The click handler
            // also uses it to turn selected names back into ids.
            var applications = ApplicationCache.GetApplications(true).ToSortedList(a => a.Application_Id, a => a.Application_Name);

            // The suggestions are all cached names in alphabetical order. The preselection is a
            // single name only when ApplicationId is given and found in the cache.
            var txtApplications = new TagTextBox(
                applications.Values.OrderBy(a => a),
                (this.ApplicationId != null && applications.TryGetValue(this.ApplicationId.Value, out string name)) ? new[] { name } : Enumerable.Empty<string>()
            );

            var ddlPackageSource = new PackageSourcePicker(this.PackageSourceId, false);

            this.MainContent.Add(
                InfoBox.Info(
                    "Backing-up an application will create a package with all of the application's configuration and history to the target package source. ",
                    "See our ",
                    PrivobexDocsLink.BackingUpRestoringApplications("Backing Up & Restoring Applications Documentation"),
                    " to learn more."
                ),
                new SlimFormField(
                    "Applications:",
                    txtApplications
                ),
                new Div(
                    new SlimFormField(
                        "Package source:",
                        new Div(ddlPackageSource) { Style = "width: 80%; display: inline-block;" },
                        " ",
                        new A(ListSecureResourcesPage.BuildUrl(), "create...") { Target = "_top" }
                    )
                ) { Class = "source" },
                new ActionButtonContainer(
                    new PostBackButtonLink
                    {
                        InnerText = "Backup Applications",
                        ClickAsync = async () =>
                        {
                            // If no tags are selected, the click does nothing and the modal stays
                            // open.
                            if (txtApplications.SelectedTags.Count == 0)
                                return;

                            // This inverts the id-to-name list into a name-to-id lookup.
                            // ToDictionary throws if two cached applications share a name.
                            var names = applications.ToDictionary(a => a.Value, a => a.Key);

                            // If nothing is selected or no source matches, the handler returns
                            // silently, the same as with an empty tag box.
                            var source = SDK.GetPackageSources().FirstOrDefault(s => s.ResourceInfo.Id == ddlPackageSource.PackageSourceId);
                            if (source == null)
                                return;

                            var now = System.DateTime.UtcNow;
                            // The version is the UTC year, month and day, plus minutes since
                            // midnight. For example, 14:30 UTC gives a suffix of 870, so backups
                            // within the same minute share a version.
                            var versionString = now.ToString("yyMM.dd.") + ((int)now.TimeOfDay.TotalMinutes).ToString();
                            // Each selected tag is looked up by name. A tag that is not a cached
                            // application name makes the indexer throw KeyNotFoundException.
                            var execution = new ExportApplicationExecution
                            {
                                ApplicationIds = txtApplications.SelectedTags.Select(t => names[t]).ToArray(),
                                PackageName = null,
                                PackageVersion = versionString,
                                PackageSourceId = source.ResourceInfo.Id,
                                IncludeHistory = true,
                            };

                            // This uses the static DB entry point rather than a disposable
                            // context. Value throws if no execution id is returned.
                            int executionId = (await DB.Executions_CreateManualExecutionAsync("Backup Application", execution.SerializeToPersistedObjectXml(), (YNIndicator)BuildMasterConfig.Service.HighAvailabilityMode)).Value;

                            // Closing the modal sends the caller to the new execution's progress
                            // page.
                            this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(executionId));
                        }
                    },
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
