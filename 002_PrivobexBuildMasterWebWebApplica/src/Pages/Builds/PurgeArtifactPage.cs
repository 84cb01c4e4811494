/*
 * Modal confirmation page that deletes one artifact of a build. The build id and artifact name
 * come from the query string. The build is loaded once to form the title and the return URL.
 * Clicking Purge Artifact looks the artifact up again and deletes it if found, then closes the
 * modal back to the build's overview page.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.WebApplication.Controls.Layout;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Builds
{
    [CanonicalUrl("/builds/purge-artifact")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageBuildArtifacts)]
    [ModalPage]
    internal sealed class PurgeArtifactPage : BuildMasterSimplePage
    {
        [QueryStringArgument]
        public int BuildId { get; set; }
        [QueryStringArgument]
        public string ArtifactName { get; set; }

        public static string BuildUrl(int buildId, string artifactName) => HttpArgumentProvider.BuildUrl<PurgeArtifactPage>(Arg(nameof(BuildId), buildId), Arg(nameof(ArtifactName), artifactName));

        protected override void CreateChildControls()
        {
            // Loaded when the page renders; the click handler reuses this same object for the
            // return URL instead of reloading it.
            var build = DB.Builds_GetBuildSlimById(this.BuildId);

            this.Title = "Purge " + build.Application_Name + ' ' + build.Release_Name + " Build " + build.Build_Number + " Artifact " + this.ArtifactName;

            var purgeArtifactLink = new PostBackButtonLink
            {
                InnerText = "Purge Artifact",
                Class = "button solid red",
                ClickAsync = async () =>
                {
                    // The artifact is looked up only at click time. If it no longer exists,
                    // nothing is deleted, but the modal still closes to the build overview.
                    var artifact = await Artifact.GetArtifactAsync(BuildId, ArtifactName);
                    if (artifact != null)
                        await artifact.DeleteAsync();
                    this.CloseModalWindow(BuildOverviewPage.BuildUrl(build));
                }
            };

            this.MainContent.Add(
                InfoBox.Warning(
                    new P("Purging this artifact will remove it from the BuildMaster database and from the file system.")
                ),
                new ActionButtonContainer(
                    purgeArtifactLink,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
