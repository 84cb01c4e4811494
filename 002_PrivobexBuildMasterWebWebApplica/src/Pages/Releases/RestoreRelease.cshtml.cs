/*
 * Modal page that restores a cancelled release to active status. It checks the release, shows a
 * warning, and on the restore button's postback un-cancels the release in the database and then
 * closes the modal.
 */
using System;
using Privobex.BuildMaster.Data;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using PageFreeModalPage = Privobex.Web.PageFree.ModalPageAttribute;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Releases
{
    [PageFreeModalPage]
    [CanonicalUrl("/releases/restore-release")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageReleases)]
    internal sealed class RestoreReleasePage : ReleasePage
    {
        public static string BuildUrl(int releaseId)
        {
            return HttpArgumentProvider.BuildUrl<RestoreReleasePage>(Arg("ReleaseId", releaseId));
        }

        protected override void CreateChildControls()
        {
            var release = this.ReleaseModel.Release;

            // Both checks run while the controls are built, so a missing or non-cancelled release
            // fails the request before any button is shown.
            if (release == null)
                throw new InvalidOperationException("No release to restore.");

            // The status name is compared exactly, so only the string "Cancelled" passes.
            if (release.ReleaseStatus_Name != "Cancelled")
                throw new InvalidOperationException("Cannot restore a release that is not canceled.");

            this.Title = $"Restore Release {release.Release_Name}";

            var infoBox = new InfoBox(type: InfoBoxType.Warning, innerContent: new P($"Restoring release {release.Release_Name} will restore the release to active status."));
            this.MainContent.Add(infoBox);

            var btnRestore = new PostBackButtonLink()
            {
                InnerText = $"Restore Release {release.Release_Name}",
                ClickAsync = async () =>
                {
                    // The release is addressed by its application id and release number, not by
                    // ReleaseId, and the modal closes only after this update has completed.
                    await DB.Releases_UnCancelReleaseAsync(release.Application_Id, release.Release_Number);
                    this.CloseModalWindow(true);
                }
            };

            this.MainContent.Add(new ActionButtonContainer(btnRestore, new CloseModalButtonLink()));
        }
    }
}
