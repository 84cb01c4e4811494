/*
 * Lists servers in a table of name, status and active flag, with each name linking to that
 * server's details page. With neither query argument set, it takes all servers from
 * Servers_GetServers(true). With either argument set, it passes both values to
 * Servers_SearchServers. Each row is filtered by the ManageInfrastructure task for that server, so
 * what a user sees depends on their rights. A Create Server button opens agent type selection in a
 * modal.
 */
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers
{
    /// <summary>
    /// The servers, optionally only those in an environment or a server role, each linked to its
    /// details page, with its status.
    /// </summary>
    [CanonicalUrl("/administration/environments/servers")]
    [PageTitle("Servers")]
    internal sealed class ServerOverviewPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        [QueryStringArgument(IsOptional = true)]
        public int? EnvironmentId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? ServerRoleId { get; set; }

        /// <summary>
        /// Both arguments default to null, so BuildUrl() with no arguments targets the unfiltered
        /// list.
        /// </summary>
        public static string BuildUrl(int? environmentId = null, int? serverRoleId = null) => HttpArgumentProvider.BuildUrl<ServerOverviewPage>(Arg(nameof(EnvironmentId), environmentId), Arg(nameof(ServerRoleId), serverRoleId));

        protected override void CreateChildControls()
        {
            // Setting one filter is enough to switch to the search; the other filter is passed as
            // null.
            var servers = this.EnvironmentId == null && this.ServerRoleId == null
                ? DB.Servers_GetServers(true)
                : DB.Servers_SearchServers(this.ServerRoleId, this.EnvironmentId).Servers;

            var table = new StyledTable(new StyledTableHeaderRow("Name", "Status", "Active"));
            foreach (var server in servers.Where(s => WebUserContext.CanPerformTask(BuildMasterSecuredTask.ManageInfrastructure, serverId: s.Server_Id)))
            {
                // The status cell is the status code, followed by ": " and the detail text only
                // when the detail is non-empty; for example, code X with detail Y shows "X: Y".
                table.Rows.Add(
                    new StyledTableRow(
                        new A(ServerDetailsPage.BuildUrl(server.Server_Id), server.Server_Name),
                        server.ServerStatus_Code + (string.IsNullOrEmpty(server.ServerStatus_Detail_Text) ? string.Empty : ": " + server.ServerStatus_Detail_Text),
                        server.Active_Indicator ? "yes" : "no"
                    )
                );
            }

            // The header row is counted in Rows, so a count of one means no server passed the
            // filter, and a single row spanning all three columns says so.
            if (table.Rows.Count == 1)
                table.Rows.Add(new StyledTableRow(new StyledTableCell("There are no servers in this context.") { ColumnSpan = 3 }));

            // The create button's container is hidden unless the user may manage servers and
            // infrastructure sync is disabled.
            this.MainContent.Add(
                new SimpleAdministrationBanner(this.Title),
                new ContentContainer(
                    table,
                    new ActionButtonContainer(
                        new OpenModalButtonLink(SelectAgentTypePage.BuildUrl(create: true), "Create Server")
                    )
                    { Visible = WebUserContext.CanPerformTask(BuildMasterSecuredTask.ManageServers) && !BuildMasterConfig.InfrastructureSync.Enabled }
                )
            );
        }

        /// <summary>Any signed-in user may list the servers; each row shows only when the user may manage that server.</summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
