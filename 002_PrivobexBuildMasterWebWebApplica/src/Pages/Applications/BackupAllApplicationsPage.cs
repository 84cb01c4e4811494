/*
 * Shows a modal page that backs up every application the database returns to a package source the
 * user picks. The package source picker is built first, so the click handler can read its
 * selection when the page posts back. The picker can be preset from the optional PackageSourceId
 * query argument. On click, the handler builds an ExportApplicationExecution with a time-based
 * version and stores it as a manual execution. It then closes the modal and points the caller at
 * that execution's progress page.
 */
using System;
using System.Linq;
using System.Web;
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
    [PageTitle("Backup All Applications")]
    [CanonicalUrl("/backup-all-applications")]
    [ModalPage(MinimumWidth = 650, MinimumHeight = 400)]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageApplications)]
    internal sealed class BackupAllApplicationsPage : BuildMasterSimplePage
    {
        /// <summary>
        /// This value only presets the picker. The click handler reads the picker's current
        /// selection, not this property.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? PackageSourceId { get; set; }
        /// <summary>
        /// Other pages call this to link here, optionally passing a package source to preselect.
        /// </summary>
        public static string BuildUrl(int? packageSourceId = null)
        {
            return HttpArgumentProvider.BuildUrl<BackupAllApplicationsPage>(Arg("PackageSourceId", packageSourceId));
        }

        protected override void CreateChildControls()
        {
            // The click closure captures this local, so it must exist before the button is built.
            var ddlPackageSource = new PackageSourcePicker(this.PackageSourceId, false);

            // The "create..." link targets _top so it replaces the whole window instead of loading
            // inside the modal.
            this.MainContent.Add(
                InfoBox.Warning(
                    "This will back-up all active applications (including configuration and history) to the target package source. ",
                    "See our ",
                    PrivobexDocsLink.BackingUpRestoringApplications("Backing Up & Restoring Applications Documentation"),
                    " to learn more about backing-up and restoring applications."
                ),
                new Div(
                    new SlimFormField(
                        "Applications:",
                        "all [", new A(BackupApplicationsPage.BuildUrl(), "select specific application(s)"), "]"
                    ),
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
                            // The context is disposed once the execution row is created and the
                            // modal is closed.
                            using (var db = new DB.Context())
                            {
                                // The selection is matched to a known package source by resource
                                // id. If nothing is selected or no source matches, the click
                                // returns silently and the modal stays open.
                                var source = SDK.GetPackageSources().FirstOrDefault(p => p.ResourceInfo.Id == ddlPackageSource.PackageSourceId);
                                if (source == null)
                                    return;

                                var now = DateTime.UtcNow;
                                // The version is the UTC year, month and day, followed by minutes
                                // since midnight (0 to 1439). For example, a click at 14:30 UTC
                                // gives a suffix of 870. Two clicks in the same UTC minute produce
                                // the same version.
                                var versionString = $"{now.ToString("yyMM.dd.")}{(int)now.TimeOfDay.TotalMinutes}";

                                // Every id from Applications_GetApplicationsAsync is included, and
                                // history is always exported.
                                var execution = new ExportApplicationExecution
                                {
                                    ApplicationIds = (from a in await db.Applications_GetApplicationsAsync() select a.Application_Id).ToArray(),
                                    PackageVersion = versionString,
                                    PackageSourceId = source.ResourceInfo.Id,
                                    IncludeHistory = true
                                };

                                // The execution is persisted as serialized XML together with the
                                // service's high-availability flag. Value unwraps the returned
                                // nullable id and throws if no id comes back.
                                int executionId = (await db.Executions_CreateManualExecutionAsync("Backup Application", execution.SerializeToPersistedObjectXml(), (YNIndicator)BuildMasterConfig.Service.HighAvailabilityMode)).Value;
                                
                                // Closing the modal hands control to the progress page for the new
                                // execution.
                                this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(executionId));
                            }
                        }
                    },
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
