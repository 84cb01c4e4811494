/*
 * Renders the administration page that lists automatic build triggers. The page answers on its
 * canonical URL and two alternate URLs, and it requires the repository-monitor management task. It
 * builds a breadcrumb, a trigger table that includes inactive triggers, and two modal buttons: one
 * creates a build trigger and one creates a scheduled job. The table receives the static Ajax
 * method below as its refresh callback.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.RepositoryMonitors;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.AutomaticBuildTriggers
{
    [PageTitle("Automatic Build Triggers")]
    [AlternateUrl("/administration/repository-monitors")]
    [AlternateUrl("/administration/webhooks")]
    [CanonicalUrl("/administration/automatic-build-triggers")]
    [Privobex.Security.SecuredTaskRequired(Privobex.Security.BuildMasterSecuredTask.ManageRepositoryMonitors)]
    internal sealed class AutomaticBuildTriggersOverviewPage : BuildMasterSimplePage
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<AutomaticBuildTriggersOverviewPage>();

        protected override void CreateChildControls()
        {
            // The last breadcrumb entry has an empty URL, so the page's own title appears as the
            // final crumb. Both create buttons reload the page when their modal closes, so a newly
            // saved trigger shows up in the table.
            this.MainContent.Add(
                new BreadcrumbBanner
                {
                    { "Admin", AdministrationOverviewPage.BuildUrl() },
                    { this.Title, string.Empty }
                },
                new ContentContainer(
                    new AutomaticBuildTriggerTable(RefreshRepositoryMonitor)
                    {
                        IncludeInactive = true
                    },
                    new ActionButtonContainer(
                        new OpenModalButtonLink(SelectBuildTriggerPage.BuildUrl(), "Create New Build Trigger") { RefreshOnClose = true },
                        new OpenModalButtonLink(EditRepositoryMonitorPage.BuildUrl(typeof(Privobex.BuildMaster.Extensibility.RepositoryMonitors.ScheduledJobMonitor)), "Create New Scheduled Job") { RefreshOnClose = true }
                    )
                )
            );
        }

        [AjaxMethod]
        public static void RefreshRepositoryMonitor(int repositoryMonitorId)
        {
            // The Ajax method checks the management privilege itself before it asks the service
            // messenger to run the executer for the given monitor id.
            Web.Security.WebUserContext.ValidatePrivileges(Privobex.Security.BuildMasterSecuredTask.ManageRepositoryMonitors);
            BuildMasterServiceMessenger.RunRepositoryMonitorExecuter(repositoryMonitorId);
        }
    }
}
