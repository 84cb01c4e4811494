/*
 * Shows a modal that confirms and deletes the reference between an application and an imported
 * deployable. Both ids come from the query string. The application id drives the security check
 * and, together with the deployable's id, identifies the reference to delete.
 */
using System;
using System.Linq;
using System.Web;
using Privobex.BuildMaster.Data;
using Privobex.Security;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Deployables
{
    [ModalPage]
    [CanonicalUrl("/deployables/delete-imported")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ApplicationAdmin_View)]
    internal sealed class DeleteImportedDeployablePage : BuildMasterSimplePage, ISecuredByApplicationShim
    {
        [QueryStringArgument]
        public int ApplicationId { get; set; }
        [QueryStringArgument]
        public int DeployableId { get; set; }

        /// <summary>
        /// Unlike the plain delete page, security is checked against the application given in the
        /// query string, not the one read from the deployable row.
        /// </summary>
        int? ISecuredByApplicationShim.ApplicationId => this.ApplicationId;

        public static string BuildUrl(int applicationId, int deployableId) => HttpArgumentProvider.BuildUrl<DeleteImportedDeployablePage>(Arg(nameof(ApplicationId), applicationId), Arg(nameof(DeployableId), deployableId));

        protected override void CreateChildControls()
        {
            // First() throws when no deployable has this id, so the page fails before any controls
            // are built.
            var deployable = DB.Applications_GetDeployable(this.DeployableId).First();

            this.Title = "Delete " + deployable.Deployable_Name + " Imported Deployable Reference";

            var b = new PostBackButtonLink(
                "Delete Imported Deployable Reference",
                () =>
                {
                    // Uses the id from the loaded row, which matches the query string
                    // DeployableId, and closes the modal only after the delete call returns.
                    DB.Applications_DeleteImportedDeployable(deployable.Deployable_Id, this.ApplicationId);
                    this.CloseModalWindow();
                }
            );

            this.MainContent.Add(
                InfoBox.Info(
                    new Privobex.Web.Controls.SimpleHtml.P("This will remove the reference to the " + deployable.Deployable_Name + " deployable in the " + deployable.Application_Name + " application.")
                ),
                new ActionButtonContainer(
                    b,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
