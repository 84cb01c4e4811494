/*
 * A warning box saying that servers, roles and environments come from an external sync and must be
 * edited there. It shows only when sync and its banner are both enabled and the user may deploy to
 * environments. Its "Don't Show Again" button calls HideBanner through an action handler, which
 * turns the banner setting off.
 */
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Handlers;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    internal sealed class InfrastructureSyncWarningBox : InfoBox
    {
        public InfrastructureSyncWarningBox()
        {
            // Visibility is decided once, at construction, from configuration and the deploy
            // permission.
            this.Visible =
                BuildMasterConfig.InfrastructureSync.Enabled &&
                BuildMasterConfig.InfrastructureSync.ShowBanner &&
                WebUserContext.CanPerformTask(BuildMasterSecuredTask.UseDeployToEnvironment);

            this.BoxType = InfoBoxType.Warning;

            this.Controls.Add(
                new P("Automatic infrastructure synchronization is enabled, therefore servers, roles, and environments are automatically synchronized from an external source and must be edited there. Visit the ", new A(AdministrationOverviewPage.BuildUrl(), "Administration Overview page"), " to modify synchronization settings."),
                new ActionButtonContainer(
                    new ActionButtonLink(ActionHandlerDirective.Create(HideBanner), "Don't Show Again")
                )
            );
        }

        /// <summary>
        /// Hiding requires the admin overview privilege, while the box is shown for the deploy
        /// permission. The flag is one configuration value, not stored per user, so clearing it
        /// hides the banner for everyone.
        /// </summary>
        [AjaxMethod]
        private static void HideBanner()
        {
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.ViewAdminOverview);
            BuildMasterConfig.InfrastructureSync.ShowBanner = false;
        }
    }
}
