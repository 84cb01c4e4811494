/*
 * Modal confirmation page that marks one build, chosen by the BuildId query argument, as deployed.
 * The build row is loaded lazily once and shared by the application-scoped security check and the
 * page rendering. Clicking the button deploys the build, asks the service messenger to run an
 * executer, and closes the modal.
 */
using System;
using Privobex.BuildMaster.Data;
using Tables = Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Builds
{
    [ModalPage]
    [CanonicalUrl("/builds/release-build")]
    [SecuredTaskRequired(BuildMasterSecuredTask.DeployBuild)]
    internal sealed class DeployBuildPage : BuildMasterSimplePage, ISecuredByApplicationShim
    {
        private readonly Lazy<Tables.Builds_Extended> getBuild;

        public DeployBuildPage()
        {
            // The lambda reads BuildId only when Value is first requested, so it sees the
            // query-string value bound after construction; later reads reuse the same row.
            this.getBuild = new Lazy<Tables.Builds_Extended>(() => DB.Builds_GetBuildById(this.BuildId));
        }

        [QueryStringArgument]
        public int BuildId { get; set; }

        /// <summary>
        /// Scopes the DeployBuild task check to the build's application; yields null when no build
        /// row comes back.
        /// </summary>
        int? ISecuredByApplicationShim.ApplicationId => this.getBuild.Value?.Application_Id;

        public static string BuildUrl(int buildId)
        {
            // Produces this page's URL with BuildId as its only argument, e.g. BuildUrl(42)
            // carries BuildId=42.
            return HttpArgumentProvider.BuildUrl<DeployBuildPage>(
                Arg(nameof(BuildId), buildId)
            );
        }

        protected override void CreateChildControls()
        {
            var build = this.getBuild.Value;
            // The title and the confirmation text both show the build number, not the numeric id.
            this.Title = "Mark Build " + build.Build_Number + " as Deployed";

            var btnDelete = new PostBackButtonLink
            {
                InnerText = "Deploy Build",
                Click = delegate ()
                {
                    // Runs only when the button posts back: the build is deployed first, then the
                    // executer named by the string is run, then the modal is closed with true.
                    DB.Builds_DeployBuild(build.Build_Id);
                    BuildMasterServiceMessenger.RunExecuter("Event Listener Dispatcher");
                    this.CloseModalWindow(true);
                }
            };

            this.MainContent.Add(
                new InfoBox(
                    InfoBoxType.Info,
                    new P($"Are you sure you want to mark build {build.Build_Number} as deployed?"),
                    new P("You will not be able to create a new build for this release once it is deployed unless its release status is changed back to active. However, you will still be able to re-execute existing promotions to roll back to a previous version.")
                ),
                new ActionButtonContainer(
                    btnDelete,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
