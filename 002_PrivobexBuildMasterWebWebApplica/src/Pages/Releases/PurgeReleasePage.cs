/*
 * Asks the user to confirm permanently purging a release's data and requires the ReleasesPurge
 * task. When the release exists, the page warns that the action is irreversible and offers a link
 * to cancel the release instead. Confirming runs the purge asynchronously and closes the modal,
 * sending the user to the application's overview.
 */
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using static Privobex.BuildMaster.Data.DB;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Releases
{
    [CanonicalUrl("/releases/purge")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ReleasesPurge)]
    [ModalPage]
    internal sealed class PurgeReleasePage : ReleasePage
    {
        public static string BuildUrl(int releaseId) 
        { 
            return HttpArgumentProvider.BuildUrl<PurgeReleasePage>(
                Arg("ReleaseId", releaseId)
            );
        }

        protected override void CreateChildControls()
        {
            var release = this.ReleaseModel.Release;
            // A missing release leaves the modal with no controls at all, so no purge can be
            // triggered.
            if (release == null)
                return;

            this.Title = "Purge Release " + release.Release_Name;

            var delete = new PostBackButtonLink
            {
                InnerText = "Purge Release " + release.Release_Name,
                Class = "button solid red",
                ClickAsync = async () =>
                {
                    // The purge is keyed by application id and release number, both taken from the
                    // release loaded when the page was built.
                    await Releases_PurgeReleaseDataAsync(release.Application_Id, release.Release_Number);
                    // Redirects to the application overview rather than to anything belonging to
                    // the purged release.
                    this.CloseModalWindow(
                        Applications.ApplicationOverviewPage.BuildUrl(release.Application_Id)
                    );
                }
            };

            this.MainContent.Add(
                InfoBox.Warning(
                    new P("Purging a release will remove all associated data including change scripts, artifacts, etc. This cannot be undone."),
                    new P(
                        "If you wish to keep historical data for this release, you may ",
                        new A(CancelReleasePage.BuildUrl(release.Release_Id), "cancel it"),
                        " instead."
                    )
                ),
                new ActionButtonContainer(
                    delete,
                    new CloseModalButtonLink { 
                        InnerText = "Cancel"
                    }
                )
            );
        }
    }
}
