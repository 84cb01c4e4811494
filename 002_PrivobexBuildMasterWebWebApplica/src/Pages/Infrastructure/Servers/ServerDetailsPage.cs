/*
 * Renders the details page for one server and serves an Ajax endpoint that re-renders its status.
 * CreateChildControlsAsync reads the server, its environments, roles and log messages through one
 * database context. It then deserialises the stored agent and server-information XML to choose the
 * edit link, decide which rows are visible and show the operating system. The status cell is built
 * server-side by GetServerStatusBlock, and the page script is handed the GetServerStatus URL plus
 * the cell's ID, so later refreshes use the same block builder. Permission checks happen inline
 * through canManage rather than in ValidatePrivileges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration;
using Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers.Editing;
using Privobex.BuildMaster.WebApplication.Pages.Administration.ErrorLogs;
using Privobex.Documentation;
using static Privobex.PrivobexLib.Util;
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

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers
{
    [Privobex.Web.PageFree.PageTitle("Server Details")]
    [Privobex.Web.PageFree.CanonicalUrl("/administration/environments/servers/server")]
    internal sealed class ServerDetailsPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        [Privobex.Web.HttpArgs.QueryStringArgument]
        public int ServerId { get; set; }

        /// <summary>
        /// Produces the page link with serverId as the ServerId query-string argument.
        /// </summary>
        public static string BuildUrl(int serverId) => HttpArgumentProvider.BuildUrl<ServerDetailsPage>(Arg("ServerId", serverId));

        protected override async Task CreateChildControlsAsync()
        {
            const BuildMasterSecuredTask task = BuildMasterSecuredTask.ManageInfrastructure;

            // Evaluated once with no server scope. It only toggles the edit links and the Server
            // Errors panel; it does not decide whether the page can be viewed.
            var canManage = WebUserContext.CanPerformTask(task);

            Privobex.BuildMaster.Data.Tables.Servers server;
            IList<LogMessages_Extended> logs;
            Privobex.BuildMaster.Data.DB.Outputs.Servers_GetServer data;
            // Both queries share this context, which is disposed before any controls are built.
            using (var db = new Privobex.BuildMaster.Data.DB.Context())
            {
                data = await db.Servers_GetServerAsync(this.ServerId);
                server = data.Servers.FirstOrDefault();
                // An unknown ID becomes an HTTP 404 rather than a null reference further down.
                if (server == null)
                    throw new HttpException(404, $"Server ID={this.ServerId} not found.");

                // Logs are requested by the ID from the loaded row, with 10 as the second
                // argument. The result fills the Server Errors table.
                logs = await db.Servers_GetServerLogsAsync(server.Server_Id, 10);
            }

            this.Title = server.Server_Name + " Server";

            BuildMasterAgent agentConfiguration = null;
            // agentConfiguration stays null when nothing is stored or decryption throws a
            // CryptographicException. The page then shows "not configured" and links to agent-type
            // selection. Other deserialisation exceptions are not caught.
            if (!string.IsNullOrEmpty(server.Agent_Configuration))
            {
                try
                {
                    agentConfiguration = Persistence.DeserializeFromPersistedObjectXml<BuildMasterAgent>(server.Agent_Configuration, true);
                }
                catch (System.Security.Cryptography.CryptographicException)
                {
                    // don't do anything here, let the page display
                }
            }

            // Stays empty when no server information is stored, and becomes null if
            // deserialisation yields null. Either way it is later passed to AH.CoalesceString with
            // "unknown" as the fallback.
            var operatingSystem = string.Empty;
            if (!string.IsNullOrWhiteSpace(server.ServerInformation_Configuration))
            { 
                operatingSystem = Persistence
                    .DeserializeFromPersistedObjectXml<Privobex.BuildMaster.Servers.ServerInformation>(server.ServerInformation_Configuration)
                    ?.OperatingSystem;
            }

            string editUrl;
            // A type pattern never matches null, so an absent or unreadable configuration, or any
            // unlisted agent type, falls to default and links to SelectAgentTypePage. Cases are
            // tested in order, and the first match wins.
            switch (agentConfiguration)
            {
                case Privobex.BuildMaster.Extensibility.Agents.TcpAgent _:
                    editUrl = EditPrivobexPushAgentPage.BuildUrl(server.Server_Id);
                    break;
                case Privobex.BuildMaster.Extensibility.Agents.Tcp.PullTcpAgent _:
                    editUrl = EditPrivobexPullAgentPage.BuildUrl(server.Server_Id);
                    break;
                case Privobex.BuildMaster.Extensibility.Agents.PowerShell.PowerShellAgent _:
                    editUrl = EditPowerShellAgentPage.BuildUrl(server.Server_Id);
                    break;
                case Privobex.BuildMaster.Extensibility.Agents.Ssh.SshAgent _:
                    editUrl = EditSshAgentPage.BuildUrl(server.Server_Id);
                    break;
                case Privobex.BuildMaster.Extensibility.Agents.Local.LocalAgent _:
                    editUrl = EditLocalAgentPage.BuildUrl(server.Server_Id);
                    break;
                default:
                    editUrl = SelectAgentTypePage.BuildUrl(server.Server_Id);
                    break;
            }

            this.HeadContent.Add(
                new RenderJQueryDocReadyDelegator(
                    w => {
                        // Emits a ServerDetailsPage.Init({...}) call on document ready.
                        // statusContainerId must equal the ID set on the agent-status cell below,
                        // or the script cannot find the cell to update.
                        w.Write("ServerDetailsPage.Init(");
                        JavaScript.WriteJson(w, new {
                            statusEndpointUrl = Ajax.GetUrl(GetServerStatus) + "?serverId=" + server.Server_Id,
                            statusContainerId = "server-status-container"
                        });
                        w.Write(");"); 
                    }
                )
            );

            // The edit link appears only when the user can manage infrastructure and
            // infrastructure sync is off.
            var detailsContainer = new TitledContainer(
                new TitledContainerHeading(
                    "Details",
                    innerContent: new Privobex.Web.Controls.ModalHyperLink(editUrl, "edit")
                    {
                        Visible = canManage && !BuildMasterConfig.InfrastructureSync.Enabled
                    }
                ),
                new StyledTable(
                    // name
                    new StyledTableRow("Name:",
                        new StyledTableCell(
                            server.Server_Name,
                            new I(" (local server)") { Visible = agentConfiguration is Privobex.BuildMaster.Extensibility.Agents.Local.LocalAgent }
                        )
                    ),

                    // OS
                    new StyledTableRow("Operating system:", AH.CoalesceString(operatingSystem, "unknown")), 

                    // agent
                    new StyledTableRow("Agent type:",
                        new StyledTableCell(agentConfiguration?.GetDescription(server) ?? new RichDescription("not configured"))
                    )
                    {
                        // For a local agent the agent-type and status rows are hidden, and the
                        // name row shows "(local server)" instead.
                        Visible = !(agentConfiguration is Privobex.BuildMaster.Extensibility.Agents.Local.LocalAgent)
                    },

                    new StyledTableRow("Encryption:",
                        new StyledTableCell((agentConfiguration as Privobex.BuildMaster.Extensibility.Agents.TcpAgent)?.EncryptionKey != null
                            ? "AES"
                            : ((agentConfiguration as Privobex.BuildMaster.Extensibility.Agents.TcpAgent)?.SslRequired ?? false ? "SSL" : "None"))
                    )
                    {
                        // Shown only for TcpAgent. The cell reads AES when EncryptionKey is set,
                        // otherwise SSL when SslRequired is true, otherwise None. For example, a
                        // key together with SslRequired=true still shows AES.
                        Visible = agentConfiguration is Privobex.BuildMaster.Extensibility.Agents.TcpAgent
                    },

                    // agent status
                    new StyledTableRow("Agent status:",
                        new StyledTableCell(GetServerStatusBlock(server)) { ID = "server-status-container" }
                    )
                    {
                        // This is the cell the Ajax refresh targets. It starts with the same block
                        // GetServerStatus would return.
                        Visible = !(agentConfiguration is Privobex.BuildMaster.Extensibility.Agents.Local.LocalAgent)
                    },

                    // environments
                    new StyledTableRow("Environment:",
                    new InlineButtonContainer(
                        data.Environments_Extended.Select(e => new EnvironmentButtonLink(e)),
                        new I("none") { Visible = data.Environments_Extended.Count == 0}
                    )
                    {
                        // One button per environment, or an italic "none" when the list is empty.
                        Small = true
                    })
                )
            );

            var serverRolesContainer = new TitledContainer(
                new TitledContainerHeading(
                    "Server Roles",
                    innerContent: new Privobex.Web.Controls.ModalHyperLink(AssignServerRolesPage.BuildUrl(server.Server_Id), "assign roles")
                    {
                        Visible = canManage && !BuildMasterConfig.InfrastructureSync.Enabled
                    }
                ),
                new StyledTable(
                    new StyledTableRow(
                        new StyledTableCell(
                            new InlineButtonContainer(data.ServerRoles_Extended.Select(r => new ServerRoleButtonLink(r)))
                            {
                                // Exactly one of the role buttons and the "no roles" message is
                                // visible, depending on whether the role count is zero.
                                Visible = data.ServerRoles_Extended.Count > 0,
                                Small = true
                            },
                            new Span("This server does not have any assigned roles.")
                            {
                                Visible = data.ServerRoles_Extended.Count == 0
                            }
                        )
                    )
                )
            );

            var errorLogTable = new StyledTable(
                new StyledTableHeaderRow("Message", "Date")
            );
            // Each entry links to its error-log modal, and Logged_Date is formatted as a UTC date
            // and time.
            foreach (var log in logs)
            {
                errorLogTable.Rows.Add(
                    new StyledTableRow(
                        new Privobex.Web.Controls.ModalHyperLink {
                            InnerText = log.Message_Text,
                            Href = ViewErrorLogEntryPage.BuildUrl(log.LogMessage_Id)
                        },
                        new Span(WUtil.FormatUtcDateTime(log.Logged_Date, DateTimeFormat.ShortDateAndTime))
                    )
                );
            }

            // Adds a placeholder row spanning both columns, so an empty result still shows a
            // message beneath the header.
            if (logs.Count == 0)
            {
                errorLogTable.Rows.Add(
                    new StyledTableRow(new StyledTableCell("No errors reported for this server.")
                    {
                        ColumnSpan = 2
                    })
                );
            }

            // The Server Errors panel is hidden unless canManage is true, while details, variables
            // and roles render for every viewer.
            this.MainContent.Add(
                new BreadcrumbBanner
                {
                    { "Admin", AdministrationOverviewPage.BuildUrl() },
                    { "Servers", ServerOverviewPage.BuildUrl() },
                    server.Server_Name
                },
                new ContentContainer(
                    new InfrastructureSyncWarningBox(),
                    new TwoColumnContainer(
                        detailsContainer,
                        new Div(
                            new VariableSummary(serverId:server.Server_Id)
                        )
                    ),
                    serverRolesContainer,
                    new TitledContainer(
                        "Server Errors",
                        errorLogTable
                    )
                    {
                        Visible = canManage
                    }
                )
            );
        }

        /// <summary>
        /// Ajax endpoint called by the page script. A missing or non-numeric serverId makes
        /// int.Parse throw, and an unknown ID makes First() throw. On success it writes {"text":
        /// ...} containing the rendered status block.
        /// </summary>
        [Privobex.Web.Handlers.AjaxMethod]
        [Privobex.Web.Handlers.WriteExceptionsAsText]
        private static async Task GetServerStatus(HttpContext context)
        {
            var serverId = int.Parse(context.Request.QueryString["serverId"]);
            // Set before anything is written to the response output.
            context.Response.ContentType = "application/json";

            var data = await DB.Servers_GetServerAsync(serverId);
            var block = GetServerStatusBlock(data.Servers.First());
            JavaScript.WriteJson(context.Response.Output, new { text = block.ToString() });
        }
        /// <summary>
        /// Shared by the initial render and the Ajax endpoint, so both display identical markup for
        /// the same server row.
        /// </summary>
        private static InfoBlock GetServerStatusBlock(Privobex.BuildMaster.Data.Tables.Servers server)
        {
            // An inactive server reports "Inactive" whatever its status code is.
            if ((bool)server.Active_Indicator == false)
                return new InfoBlock("Inactive")
                {
                    BlockType = InfoBlockType.Error,
                    Solid = false
                };

            var status = server.ServerStatus_Code;

            // Maps five-letter status codes to a style without regard to case. For example, READY
            // gives Success, LOCKD gives Warning and EXECU gives Progress.
            var statusStyle = AH.Switch<string, InfoBlockType>(status, StringComparer.OrdinalIgnoreCase)
                .Case("CHKST", InfoBlockType.Progress)
                .Case("ERROR", InfoBlockType.Error)
                .Case("EXECU", InfoBlockType.Progress)
                .Case("FORCE", InfoBlockType.Progress)
                .Case("LOCKD", InfoBlockType.Warning)
                .Case("OUTDT", InfoBlockType.Warning)
                .Case("READY", InfoBlockType.Success)
                .Case("UNKWN", InfoBlockType.NeutralInfo)
                .Case("UPDAT", InfoBlockType.Progress)
                .End();

            // The label comes from ServerStatus.GetName. Only a code exactly equal to "ERROR" is
            // drawn solid, so "error" gets the Error style but not the solid fill.
            return new InfoBlock(Data.Domains.ServerStatus.GetName(status))
            {
                BlockType = statusStyle,
                Solid = status == "ERROR"
            };
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {
            // by design, server details page security logic is handled in content
        }

        protected override void AddSideBySideResources()
        {
            // Loads the script that defines ServerDetailsPage.Init, which the head content calls.
            this.IncludeClientResource(new Privobex.Web.ClientResources.JavascriptResource("/pages/infrastructure/servers/serverdetailspage.cs.js"));
        }
    }
}
