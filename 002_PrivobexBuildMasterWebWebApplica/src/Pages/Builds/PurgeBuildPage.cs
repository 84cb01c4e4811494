/*
 * Modal confirmation page that purges all stored data for one build. The build is loaded from the
 * query-string id to form the title. The Purge Build click handler calls DB.Builds_PurgeBuildData,
 * then closes the modal to the application's overview, or to the BuildMaster overview when the
 * build has no application.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.WebApplication.Controls.Layout;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Builds
{
    [CanonicalUrl("/builds/purge")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageBuildArtifacts)]
    [ModalPage]
    internal sealed class PurgeBuildPage : BuildMasterSimplePage
    {
        [QueryStringArgument]
        public int BuildId { get; set; }

        public static string BuildUrl(int buildId) => HttpArgumentProvider.BuildUrl<PurgeBuildPage>(Arg(nameof(BuildId), buildId));

        protected override void CreateChildControls()
        {
            // Loaded while rendering; the click handler captures this object and uses its id and
            // application after the purge.
            var build = DB.Builds_GetBuildSlimById(this.BuildId);

            this.Title = "Purge Build " + build.Build_Number;

            var purgeBuildLink = new PostBackButtonLink
            {
                InnerText = "Purge Build",
                Class = "button solid red"
            };

            // A synchronous Click handler, assigned after the initializer; it captures build from
            // the enclosing method.
            purgeBuildLink.Click = () =>
            {
                DB.Builds_PurgeBuildData(build.Build_Id);
                // The target is read from the build captured before the purge, so it can still be
                // chosen once the data is gone.
                if (build.Application_Id != null)
                    this.CloseModalWindow(ApplicationOverviewPage.BuildUrl(build.Application_Id.Value));
                else
                    this.CloseModalWindow(BuildMasterOverviewPage.BuildUrl());
            };

            this.MainContent.Add(
                InfoBox.Warning(
                    new P("Purging this build will remove all historical data for this build. This cannot be undone.")
                ),
                new ActionButtonContainer(
                    purgeBuildLink,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
