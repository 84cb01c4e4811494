/*
 * Lists server roles, optionally narrowed to one environment through an environment selector wired
 * to the table by a filter. BuildTable does its work inside one data context. It loads the
 * environments the context returns and searches roles for the selected environment. It then groups
 * every role's environment links in memory, drops roles linked to any environment outside that
 * set, and builds one row per remaining role. Create and delete controls are visible only to users
 * who may manage server roles while infrastructure sync is disabled. An empty result shows a
 * single placeholder row.
 */
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Environments;
using Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ServerRoles
{
    [PageTitle("Server Roles")]
    [CanonicalUrl("/administration/server-roles")]
    internal sealed class ServerRolesOverviewPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        [QueryStringArgument(IsOptional = true)]
        public int? EnvironmentId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string Status { get; set; }

        public static string BuildUrl(int? environmentId = null, string status = null)
        {
            return HttpArgumentProvider.BuildUrl<ServerRolesOverviewPage>(
                Arg("EnvironmentId", environmentId),
                Arg("Status", status)
            );
        }

        protected override void CreateChildControls()
        {
            // This flag lacks the sync check; the create button adds that check in its Visible
            // expression below.
            bool canManage = WebUserContext.CanPerformTask(BuildMasterSecuredTask.ManageServerRoles);

            // The first option has an empty value under the label all environments; the others
            // carry environment ids as strings.
            var envSelector = new Select(
                new Option("all environments", string.Empty),
                from e in DB.Environments_GetEnvironments()
                select new Option(e.Environment_Name, e.Environment_Id.ToString())
            );

            var table = this.BuildTable();

            // The selector is registered under the key EnvironmentId, the same name as the
            // optional query argument that BuildTable reads.
            this.HeadContent.Add(
                new SimpleFilter(table)
                {
                    { "EnvironmentId", envSelector }
                }
            );

            this.MainContent.Add(
                new SimpleAdministrationBanner(
                    "Server Roles",
                    new BannerSection("Environment:", envSelector)
                ),
                new ContentContainer(
                    new InfrastructureSyncWarningBox(),
                    table,
                    new ActionButtonContainer(
                        new OpenModalButtonLink(EditServerRolePage.BuildUrl(), "Create Server Role")
                        {
                            Visible = canManage && !BuildMasterConfig.InfrastructureSync.Enabled
                        }
                    )
                )
            );
        }
        private Element BuildTable()
        {
            // Unlike the flag in CreateChildControls, this one already includes the sync check, so
            // the delete buttons need only canManage.
            bool canManage = WebUserContext.CanPerformTask(BuildMasterSecuredTask.ManageServerRoles) && !BuildMasterConfig.InfrastructureSync.Enabled;

            using (var db = new DB.Context())
            {
                // These environments form the set the user may see, and their ids go into a hash
                // set for the subset test below.
                var privileged = db.Environments_GetEnvironments().ToList();
                var privilegedEnvironmentIds = privileged.Select(e => e.Environment_Id).ToHashSet();

                // Both ToList calls run as the query is defined, inside the using block, so the
                // join works on in-memory lists. Environment links are fetched once with a null
                // argument and grouped per role. A role linked to environments {1, 3} survives
                // only if both ids are visible. A role with no links has an empty set, which is a
                // subset of any set, so it is kept.
                var roles = from r in db.ServerRoles_SearchServerRoles(this.EnvironmentId).ToList()
                            join re in db.ServerRoles_GetServerRolesEnvironments(null).ToList() on r.ServerRole_Id equals re.ServerRole_Id into envs
                            let envIdSet = envs.Select(e => e.Environment_Id).ToHashSet()
                            // Only show server roles tied exclusively to environments the user has
                            // permission to see.  This prevents users from (for instance) seeing
                            // information about environment-specific roles when the environment
                            // is not included in their permission scopes
                            where envIdSet.IsSubsetOf(privilegedEnvironmentIds)
                            select new
                            {
                                Role = r,
                                Environments = envs
                            };

                // rows is a deferred query over in-memory data, and both the table and the Any
                // check below enumerate it.
                var rows = from r in roles
                           select new StyledTableRow(
                               new InlineButtonContainer(
                                   new ServerRoleButtonLink(r.Role)
                               )
                               {
                                   Small = true
                               },
                               new A(ServerOverviewPage.BuildUrl(serverRoleId: r.Role.ServerRole_Id), r.Role.Servers_Count.ToString()),
                               new InlineButtonContainer(
                                   from e in r.Environments
                                   select new EnvironmentButtonLink(e)
                               )
                               {
                                   Small = true
                               },
                               new ActionButtonContainer(
                                   new SmallDeleteButton
                                   {
                                       Href = DeleteServerRolePage.BuildUrl(r.Role.ServerRole_Id),
                                       Visible = canManage
                                   }
                               )
                           );

                // The placeholder row spans the four header columns and is visible only when rows
                // is empty.
                return new StyledTable(
                    new StyledTableHeaderRow("Name", "Servers", "Environments", ""),
                    rows,
                    new StyledTableRow(new StyledTableCell("There are no server roles that match the specified criteria.") { ColumnSpan = 4 }) { Visible = !rows.Any() }
                )
                { ID = "tblServerRoles" };
            }            
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
