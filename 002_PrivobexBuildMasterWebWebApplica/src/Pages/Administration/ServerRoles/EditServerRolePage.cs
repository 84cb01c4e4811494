/*
 * Modal form that creates a server role or edits the one named by the optional ServerRoleId query
 * argument. The role is loaded once to fill the title, the name box and the server selector. The
 * name box rejects a name already used by another role before passing the value to the common name
 * rule. Saving trims the name and passes it, the selected server ids as CSV and the query id to
 * the create-or-update call, then closes the modal.
 */
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ServerRoles
{
    [PageTitle("Create Server Role")]
    [CanonicalUrl("/administration/server-roles/edit")]
    [ModalPage(MinimumWidth = 600,MinimumHeight = 400)]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageInfrastructure)]
    internal sealed class EditServerRolePage : BuildMasterSimplePage
    {
        [QueryStringArgument(IsOptional = true)]
        public int? ServerRoleId { get; set; }

        public static string BuildUrl(int? serverRoleId = null)
        {
            return HttpArgumentProvider.BuildUrl<EditServerRolePage>(SimplePageBase.Arg("ServerRoleId", serverRoleId));
        }
        protected override void CreateChildControls()
        {
            // When the lookup returns null, the title keeps its default Create Server Role text
            // and the inputs start empty.
            var role = DB.ServerRoles_GetServerRole(this.ServerRoleId);
            if (role != null)
                this.Title = "Edit " + role.ServerRole_Name + " Server Role";

            var txtName = new AhTextInput
            {
                Required = true,
                Value = role?.ServerRole_Name,
                ServerValidate = value =>
                {
                    // Both names are trimmed and compared ignoring case, so " Web " clashes with
                    // an existing "web". The id check lets an edit keep its own name. On create,
                    // role is null, so the int compared with null never matches and every existing
                    // role counts.
                    if (DB.ServerRoles_GetServerRoles().Any(sr => string.Equals(sr.ServerRole_Name.Trim(), value.Trim(), System.StringComparison.OrdinalIgnoreCase) && sr.ServerRole_Id != role?.ServerRole_Id))
                        return new ValidationResults(false, "Server roles must have a unique name");

                    return CommonNameValidator.ServerRole(value);
                }
            };

            var txtServers = new MultipleServerSelector(includeInactive: true);

            if (role != null)
            {
                txtServers.SelectedTags.AddRange(
                    DB.Servers_SearchServers(ServerRoleId: role.ServerRole_Id).Servers.Select(s => s.Server_Name)
                );
            }

            var btnSave = new PostBackButtonLink("Save Server Role", () =>
            {
                // Trimming here matches the trimmed comparison used in validation, so the stored
                // name is the one that was checked.
                var name = txtName.Value.Trim();
                var serverRoleId = this.ServerRoleId;

                DB.ServerRoles_CreateOrUpdateServerRole(name, txtServers.SelectedServerIdsCsv, serverRoleId);

                this.CloseModalWindow(true);
            });

            this.MainContent.Add(
                new SlimFormField("Name:", txtName),
                new SlimFormField("Servers:", txtServers),
                new ActionButtonContainer(
                    btnSave,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
