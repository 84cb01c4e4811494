/*
 * Builds a modal confirmation page for removing one server role, open only to users with the
 * infrastructure-management task. BuildUrl passes the role id as the ServerRoleId argument, which
 * the base class uses to resolve ServerRole. CreateChildControls throws when that lookup is null.
 * Otherwise it shows a warning, a red delete button whose postback handler calls the delete
 * routine and then closes the modal, and a plain close button.
 */
using System;
using Privobex.BuildMaster.Data;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ServerRoles
{
    [ModalPage(MinimumWidth = 500)]
    [CanonicalUrl("/administration/server-roles/delete")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageInfrastructure)]
    internal sealed class DeleteServerRolePage : ServerRolePageBase
    {
        public static string BuildUrl(int serverRoleId)
        {
            return HttpArgumentProvider.BuildUrl<DeleteServerRolePage>(Arg("ServerRoleId", serverRoleId));
        }
        protected override void CreateChildControls()
        {
            var role = this.ServerRole;
            if (role == null)
                throw new InvalidOperationException("Server role does not exist.");

            this.Title = "Delete " + role.ServerRole_Name + " Server Role";

            var btnDelete = new PostBackButtonLink()
            {
                InnerText = "Delete Server Role",
                Click = () =>
                {
                    // Runs only when the button posts back, and is keyed by the ServerRoleId
                    // argument rather than by the role object loaded for the title.
                    DB.ServerRoles_DeleteServerRole(this.ServerRoleId);
                    this.CloseModalWindow();
                }
            };
            btnDelete.Classes.Add("red");

            this.MainContent.Add(
                InfoBox.Warning("Deleting a server role is permanent and may affect plans that depend on it."),
                new ActionButtonContainer(
                    btnDelete,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
