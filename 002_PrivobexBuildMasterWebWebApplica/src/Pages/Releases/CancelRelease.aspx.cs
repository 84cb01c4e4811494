/*
 * Renders a modal that cancels a release taken from the inherited release model. When the release
 * is missing or its status is not "Active", only an error box is shown and no form is built.
 * Otherwise the user may enter a reason of up to 500 characters. The save button's postback
 * handler passes the release's application id, release number and reason to the database cancel
 * call, then closes the modal. The form also offers a purge link for users allowed to purge, and a
 * button that closes without changes.
 */
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.Data;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Releases
{
    [CanonicalUrl("/releases/cancel-release")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Releases_CancelRelease)]
    [ModalPage]
    internal sealed class CancelReleasePage : ReleasePage
    {
        public static string BuildUrl(int releaseId) => HttpArgumentProvider.BuildUrl<CancelReleasePage>(Arg("ReleaseId", releaseId));

        protected override void CreateChildControls()
        {
            var release = this.ReleaseModel.Release;
            // With a null release the title ends after "Cancel Release ", because the
            // null-conditional access yields null and string concatenation treats null as empty.
            this.Title = "Cancel Release " + release?.Release_Name;

            // The null-conditional makes a missing release compare unequal to "Active", so it
            // takes the same error path as any inactive status.
            if (release?.ReleaseStatus_Name != "Active")
            {
                this.MainContent.Add(
                    InfoBox.Error("Cannot cancel a release that is not active.")
                );
                // Returning here leaves out the form, so this page offers no cancel postback for
                // an inactive release.
                return;
            }

            var txtReason = new AhTextArea
            {
                Rows = 5,
                Placeholder = "Unspecified",
                MaxLength = 500
            };

            var btnSave = new PostBackButtonLink
            {
                InnerText = "Cancel Release " + release.Release_Name,
                Click = () =>
                {
                    // The typed reason is passed as-is, and it may be empty; the "Unspecified"
                    // placeholder is only a hint in the box and is not sent in its place.
                    DB.Releases_CancelRelease(release.Application_Id, release.Release_Number, txtReason.Value);
                    this.CloseModalWindow(true);
                },
                Class = "button solid orange"
            };

            this.MainContent
                .Add(
                    new SlimFormField(
                        "Cancellation reason:",
                        txtReason
                    ),
                    new InfoBox(
                        InfoBoxType.Information,
                        new P("Change scripts and configuration files for this release will remain active and will be deployed with your next release unless you explicitly delete them.")
                    )
                    {
                        Visible = DB.DatabaseChangeScripts_GetChangeScripts(release.Application_Id, release.Release_Number, (YNIndicator)false, 1).Any()
                    },
                    new ActionButtonContainer(
                        new LeftAlignedButtonContainer(
                            new ButtonLink(
                                PurgeReleasePage.BuildUrl(release.Release_Id),
                                "Purge Release..."
                            )
                            { Class = "button solid red" })
                        { Visible = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Releases_PurgeRelease) },
                        btnSave,
                        new CloseModalButtonLink { InnerText = "Keep Active" }
                    )
                );
        }
    }
}
