/*
 * A modal that starts an agent upgrade run for servers that use the push agent type. Servers can
 * be preselected through a comma-separated id list in the query string. The user picks servers by
 * name and gives an http(s) package URL. On submit, the chosen names are mapped back to ids, and a
 * serialized upgrade execution is created. The modal then redirects to the execution progress
 * page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.ManualExecutions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Agents = Privobex.Agents;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers
{
    [ModalPage]
    [PageTitle("Upgrade Agents")]
    [CanonicalUrl("/administration/environments/servers/upgrade-agents")]
    [Privobex.Security.SecuredTaskRequired(Privobex.Security.BuildMasterSecuredTask.ManageServers)]
    internal sealed class UpgradeAgentPage : BuildMasterSimplePage
    {
        [QueryStringArgument(IsOptional = true)]
        public string ServerIds { get; set; }

        /// <summary>
        /// serverIds is a comma-separated list such as "3,5"; null leaves nothing preselected.
        /// </summary>
        public static string BuildUrl(string serverIds = null) => HttpArgumentProvider.BuildUrl<UpgradeAgentPage>(Arg(nameof(ServerIds), serverIds));

        protected override async Task CreateChildControlsAsync()
        {
            var privobexAgentServerIds = new List<string>();

            // Only servers whose stored configuration is exactly TcpAgent are offered, sorted by
            // name.
            var servers = (await DB.Servers_GetServersAsync()).Where(s => Persistence.IsExactType<Privobex.BuildMaster.Extensibility.Agents.TcpAgent>(s.Agent_Configuration)).OrderBy(s => s.Server_Name).ToList();

            if (!string.IsNullOrWhiteSpace(this.ServerIds))
            {
                var selectedServerIds = this.ServerIds.Split(',').Select(int.Parse);
                // Maps the preselected ids to server names, because the tag box selects by name.
                var lookup = servers.ToSortedList(s => s.Server_Id, s => s.Server_Name);
                privobexAgentServerIds.AddRange(selectedServerIds.Select(i => lookup[i]));
            }

            var ctlServers = new TagTextBox(servers.Select(s => s.Server_Name), privobexAgentServerIds);

            var txtSourceUrl = new AhTextInput
            {
                Required = true,
                Pattern = "^[hH][tT][tT][pP][sS]?://.+$",
                Value = $"https://downloads.example/agent/Agent.{typeof(Agents::AgentEndpoint).Assembly.GetName().Version.ToString(1)}.zip"
            };

            this.MainContent
                .Add(
                    new SlimFormField("Servers:", ctlServers),
                    new SlimFormField("Update url:", txtSourceUrl),
                    new ActionButtonContainer(
                        new PostBackButtonLink
                        {
                            InnerText = "Begin Update",
                            ClickAsync=async () =>
                            {
                                // Selected tag names are joined back to server ids; a typed name
                                // that matches no listed server adds no id.
                                var execution = new UpgradeAgentExecution
                                {
                                    ServerIds = (
                                            from s in servers
                                            join t in ctlServers.SelectedTags on s.Server_Name equals t
                                            select s.Server_Id
                                        ).ToArray(),
                                    SourceUrl = txtSourceUrl.Value
                                };

                                // The execution's settings are stored as persisted-object XML and
                                // created with the service's high-availability mode flag.
                                var executionId = await DB.Executions_CreateManualExecutionAsync(
                                    "Agent Upgrade",
                                    Persistence.SerializeToPersistedObjectXml(execution),
                                    BuildMasterConfig.Service.HighAvailabilityMode
                                );

                                // Closes the modal onto the progress page for the new execution.
                                this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(executionId.Value));
                            }
                        },
                        new CloseModalButtonLink()
                    )
                );
        }
    }
}
