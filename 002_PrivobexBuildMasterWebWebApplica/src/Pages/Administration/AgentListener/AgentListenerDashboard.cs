/*
 * Shows the agent listener's state and the recent agent connections, with a modal for changing the
 * listener configuration. The header counts servers whose agent configuration is exactly a
 * PullTcpAgent and reports the enabled flag and port. Connection rows come from the database,
 * limited by the Count query argument that the filter drop-down sets. Each row shows the
 * connection's status and how long it has lasted. Non-active rows get a delete button that calls
 * DeleteConnection over AJAX.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.Agents.Tcp;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.AgentListener
{
    [PageTitle("Agent Listener Dashboard")]
    [CanonicalUrl("/administration/agent-listener")]
    [SecuredTaskRequired(BuildMasterSecuredTask.AdministerAgents)]
    internal sealed class AgentListenerDashboard : BuildMasterSimplePage
    {
        /// <summary>
        /// Kept as a string so the "all" option can be posted; ParseInt turns it into the limit
        /// passed to the connection query.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string Count { get; set; }

        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<AgentListenerDashboard>();
        }

        protected override void CreateChildControls()
        {
            // IsExactType excludes subclasses, so only servers whose configuration is exactly
            // PullTcpAgent are counted.
            var pullAgentServers = DB.Context.Default.Servers_GetServers()
                .Where(s => Persistence.IsExactType<PullTcpAgent>(s.Agent_Configuration))
                .ToList();

            var header = new InfoBox(
                InfoBoxType.Info,
                new H2("Privobex Agent Listener Status: ", BuildMasterConfig.Agents.ListenerEnabled ? "Enabled" : "Disabled"),
                new P($"{pullAgentServers.Count} servers in BuildMaster are configured to listen for connections from Privobex Agents."),
                new P($"The BuildMaster Service is listening connections from Privobex Agents on port {BuildMasterConfig.Agents.ListenerPort}.") { Visible = BuildMasterConfig.Agents.ListenerEnabled },
                new P("BuildMaster can be configured to listen for Privobex Agents that are configured in Outbound Communication mode.") { Visible = !BuildMasterConfig.Agents.ListenerEnabled },
                new ActionButtonContainer(new OpenModalButtonLink(ConfigureAgentListenerPage.BuildUrl(), "Configure")
                {
                    RefreshOnClose = true
                })
            );

            var connTable = new StyledTable(
                new StyledTableHeaderRow("From", "Established", "Status", "")
            )
            {
                ID = "tblConnections"
            };

            // Offers fixed row limits plus "all"; SimpleFilter binds it to the table under the
            // "Count" key.
            var resultCount = new Select(
                Enumerable.Select(new[] { 25, 50, 100, 250, 500, 1000 }, i => new Option(i.ToString())),
                new Option("all")
            );

            this.HeadContent.Add(new SimpleFilter(connTable) { { "Count", resultCount } });

            // Tracks whether the loop ran at all, so an empty result gets a placeholder row.
            bool found = false;
            foreach (var connection in DB.AgentConnections_GetConnections(this.Count.ParseInt()))
            {
                found = true;

                // A connection still open is measured up to the current UTC time.
                var timeSpan = (connection.Disconnected_Date ?? DateTime.UtcNow) - connection.Established_Date;

                InfoBlock statusBox;
                // Code "A" means active and "D" means disconnected. Any other code is shown as a
                // rejection with its details text.
                if (connection.ConnectionStatus_Code == "A")
                    statusBox = InfoBlock.Success("Active for " + FormatTimeSpan(timeSpan));
                else if (connection.ConnectionStatus_Code == "D")
                    statusBox = InfoBlock.Info("Disconnected since " + WUtil.FormatUtcDateTime(connection.Disconnected_Date));
                else
                    statusBox = InfoBlock.Error("Rejected", new LiteralHtml("<br/>"), connection.Details_Text);

                connTable.Rows.Add(
                    new StyledTableRow(
                        connection.FromAddress_Text,
                        WUtil.FormatUtcDateTime(connection.Established_Date),
                        statusBox,
                        new ActionButtonContainer(
                           new SmallDeleteActionButton(ActionHandlerDirective.Create(DeleteConnection, connection.AgentConnection_Id))
                           {
                               Visible = connection.ConnectionStatus_Code != "A"
                           }
                        )
                    )
                );
            }

            if (!found)
            {
                // Spans all four header columns.
                connTable.Rows.Add(new StyledTableRow(new StyledTableCell("No agent connections have been received.") { ColumnSpan = 4 }));
            }

            this.MainContent.Add(
                new SimpleAdministrationBanner(this.Title),
                new ContentContainer(header, connTable)
            );
        }

        /// <summary>
        /// Picks the largest fitting unit. For example, 45 seconds gives "45 sec", 30 minutes gives
        /// "30 min", 3h05m gives "3 hr 5 min", and 2 days 4 hours gives "2 days 4 hr". Exactly one
        /// day already takes the days form.
        /// </summary>
        private static string FormatTimeSpan(TimeSpan ts) 
        {
            if (ts.TotalMinutes < 1)
                return string.Format("{0} sec", ts.Seconds);
            else if (ts.TotalHours < 1)
                return string.Format("{0} min", ts.Minutes);
            else if (ts.Days < 1)
                return string.Format("{0} hr {1} min", ts.Hours, ts.Minutes);

            return string.Format("{0} days {1} hr", ts.Days, ts.Hours);
        }

        /// <summary>
        /// The attribute repeats the page's privilege requirement on this AJAX entry point.
        /// </summary>
        [AjaxMethod]
        [SecuredTaskRequired(BuildMasterSecuredTask.AdministerAgents)]
        private static void DeleteConnection(int connectionId)
        {
            DB.AgentConnections_DeleteConnection(connectionId);
        }
    }
}
