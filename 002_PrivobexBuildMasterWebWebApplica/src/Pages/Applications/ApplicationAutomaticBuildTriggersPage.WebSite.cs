/*
 * Lists an application's automatic build triggers and lets a user rerun one repository monitor
 * from the page. CreateChildControls builds a tab strip, a trigger table and a create button. The
 * table is handed RefreshRepositoryMonitor as its refresh callback. That AJAX method checks
 * privileges against the monitor's own scope before asking the service to run it.
 */
using System;
using System.Linq;
using System.Web;
using Privobex.BuildMaster.Data;
using static Privobex.BuildMaster.Data.DB.Outputs;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.AutomaticBuildTriggers;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Executions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications
{
    /// <summary>
    /// Viewing needs only ViewApplication; changing triggers is gated separately on the create
    /// button and in RefreshRepositoryMonitor.
    /// </summary>
    [PageTitle("Automatic Build Triggers")]
    [ApplicationCanonicalUrl("/automatic-build-triggers")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ViewApplication)]
    internal sealed class ApplicationAutomaticBuildTriggersPage : ApplicationSimplePageBase
    {
        /// <summary>
        /// Other pages and the Triggers tab below link here through this one helper, so the URL
        /// shape lives in the base class.
        /// </summary>
        public static string BuildUrl(int applicationId)
        {
            return BuildBaseUrl<ApplicationAutomaticBuildTriggersPage>(applicationId);
        }

        protected override void CreateChildControls()
        {
            // The table hides scope because every row belongs to this application, and it includes
            // inactive triggers so disabled ones stay visible. The create button shows if the user
            // has either ManageAutomaticTriggers or SecureResources_Application for this
            // application. RefreshOnClose reloads the page when the modal closes, so a new trigger
            // appears.
            this.MainContent.Add(
                new ApplicationNavigationBanner(this.ApplicationId,"Automatic Build Triggers"),
                new ContentContainer(
                    new UnderlinedTabs(
                        new Tab("Builds", ListBuildsPage.BuildUrl(this.ApplicationId)),
                        new Tab("Triggers", BuildUrl(this.ApplicationId), isActive: true),
                        new Tab("Deployments", ExecutionHistoryPage.BuildUrl(this.ApplicationId)),
                        new Tab("Unit Tests", BuildTestResultsPage.BuildUrl(this.ApplicationId))
                    ),
                    new AutomaticBuildTriggerTable(RefreshRepositoryMonitor)
                    {
                        ApplicationId = this.ApplicationId,
                        HideScope = true,
                        IncludeInactive = true
                    },
                    new ActionButtonContainer(
                        new OpenModalButtonLink(SelectBuildTriggerPage.BuildUrl(this.ApplicationId), "Create New Build Trigger")
                        {
                            RefreshOnClose = true,
                            Visible = WebUserContext.CanPerformTask(BuildMasterSecuredTask.ManageAutomaticTriggers, applicationId: this.ApplicationId)
                                    || WebUserContext.CanPerformTask(BuildMasterSecuredTask.SecureResources_Application, applicationId: this.ApplicationId)
                        }
                    )
                )
            );
        }

        /// <summary>
        /// Static and called by the client with only a monitor id, so it reads no page state.
        /// </summary>
        [AjaxMethod]
        public static void RefreshRepositoryMonitor(int repositoryMonitorId)
        {
            // FirstOrDefault yields null for an unknown id; the ?. operators below then pass null
            // group and application ids.
            var monitor = DB.RepositoryMonitors_GetRepositoryMonitor(repositoryMonitorId)
                .RepositoryMonitors_Extended
                .FirstOrDefault();

            // Runs before the service call, so a user who fails ManageAutomaticTriggers for the
            // monitor's group or application never starts a run.
            WebUserContext.ValidatePrivileges(
                BuildMasterSecuredTask.ManageAutomaticTriggers,
                monitor?.ApplicationGroup_Id,
                monitor?.Application_Id
            );

            // The caller's id is passed straight through rather than the loaded monitor's id.
            BuildMasterServiceMessenger.RunRepositoryMonitorExecuter(repositoryMonitorId);
        }
    }
}
