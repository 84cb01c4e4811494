/*
 * Lets the user change which deployables belong to a release, inside a modal. The release and its
 * current deployables come from the inherited release model and seed a picker control. The save
 * postback reads the picker's selection and passes it, together with the release's application id
 * and number, to the release API. It then closes the modal, handing it true when no return URL was
 * given, or the return URL itself otherwise.
 */
using Privobex.BuildMaster.API;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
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
    [CanonicalUrl("/releases/edit-release-deployables")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Releases_ManageReleaseDeployables)]
    [ModalPage(Height = 500, Width = 750)]
    internal sealed class EditReleaseDeployablesPage : ReleasePage
    {
        [QueryStringArgument(IsOptional = true)]
        public string ReturnUrl { get; set; }

        public static string BuildUrl(int releaseId, string returnUrl = null) => HttpArgumentProvider.BuildUrl<EditReleaseDeployablesPage>(Arg("ReleaseId", releaseId), Arg("ReturnUrl", returnUrl));

        protected override void CreateChildControls()
        {
            var releaseModel = this.ReleaseModel;
            var release = releaseModel.Release;
            var deployables = releaseModel.ReleaseDeployables;

            // The release is dereferenced without a null check, so the page requires the release
            // model to hold a release.
            this.Title = "Edit Release " + release.Release_Name + " Deployables";

            var btnSave = new PostBackButtonLink
            {
                InnerText = "Save"
            };

            var ctlReleaseDeployables = new ReleaseDeployablesPicker(release, deployables);

            // The handler reads the picker at postback time, so the posted selection, not the
            // initial deployables, is what gets saved.
            btnSave.Click = () =>
            {
                API.Releases.UpdateReleaseDeployables(release.Application_Id, release.Release_Number, ctlReleaseDeployables.GetReleaseDeployables());
                // An empty return URL is treated the same as a missing one.
                if (string.IsNullOrEmpty(this.ReturnUrl))
                {
                    this.CloseModalWindow(true);
                }
                else
                {
                    this.CloseModalWindow(this.ReturnUrl);
                }
            };

            this.MainContent.Add(
                new InfoBox(
                    InfoBoxType.Information,
                    new P("Note that by changing the deployables that are included with this release, a new build may need to be created if there are artifacts missing for the newly-added deployable.")
                ),
                new SlimFormField("Release deployables:", ctlReleaseDeployables),
                new ActionButtonContainer(btnSave, new CloseModalButtonLink())
            );
        }
    }
}
