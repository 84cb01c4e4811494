/*
 * Read-only details page for one server role, reached with a required ServerRoleId. The role comes
 * from the base class's lazy lookup, and a missing role throws instead of rendering. It shows the
 * name, plus server and environment counts that link to overview pages filtered by this role. It
 * also shows the role's variable summary, a breadcrumb back to the admin pages, and an edit link
 * to the edit modal unless infrastructure sync is enabled.
 */
using System;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Environments;
using Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ServerRoles
{
    [CanonicalUrl("/administration/server-roles/details")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageInfrastructure)]
    internal sealed class ServerRoleDetailsPage : ServerRolePageBase
    {
        public static string BuildUrl(int serverRoleId)
        {
            return HttpArgumentProvider.BuildUrl<ServerRoleDetailsPage>(SimplePageBase.Arg("ServerRoleId", serverRoleId));
        }
        protected override void CreateChildControls()
        {
            // For id 42 with no matching role, the message reads "Server role (ID=42) does not
            // exist."
            var serverRole = this.ServerRole ?? throw new ArgumentException(string.Format("Server role (ID={0}) does not exist.", ServerRoleId));
            this.Title = serverRole.ServerRole_Name + " Server Role";

            var basicDetails = new TitledContainer(
                new TitledContainerHeading(
                    "Details",
                    new ModalHyperLink(EditServerRolePage.BuildUrl(serverRole.ServerRole_Id), "edit")
                    {
                        Visible = !BuildMasterConfig.InfrastructureSync.Enabled
                    }
                ),
                new StyledTable(
                    new StyledTableRow("Name:", serverRole.ServerRole_Name),
                    new StyledTableRow("Servers:", new A(serverRole.Servers_Count.ToString()) { Href = ServerOverviewPage.BuildUrl(serverRoleId: serverRole.ServerRole_Id) }),
                    new StyledTableRow("Environments:", new A(serverRole.Environments_Count.ToString()) { Href = EnvironmentOverviewPage.BuildUrl(serverRoleId: serverRole.ServerRole_Id) })
                )
            );

            var variables = new Div(
                new VariableSummary(serverRoleId: serverRole.ServerRole_Id) { ID = "role-vars" }
            )
            {
                IsIdRequired = true
            };

            // The last breadcrumb entry is the role name without a URL.
            this.MainContent.Add(
                new BreadcrumbBanner
                {
                    {"Admin", AdministrationOverviewPage.BuildUrl()},
                    {"Server Roles", ServerRolesOverviewPage.BuildUrl()},
                    serverRole.ServerRole_Name
                },
                new ContentContainer(
                    new InfrastructureSyncWarningBox(),
                    new TwoColumnContainer(basicDetails, variables)
                )
            );
        }
    }
}
