/*
 * Builds the cluster administration page from the registered cluster nodes stored in the database.
 * Node rows are grouped by server name, and each node's stored configuration is deserialized.
 * Heartbeat ages set warning or error states, and service nodes get a live heartbeat probe over
 * the service messenger. Each server renders as a two-row block, a web row and a service row,
 * followed by a cluster summary table of load balancing, failover and primary/backup servers. Two
 * Ajax handlers, each needing the ManageServers task, delete a component record or force the
 * service messengers to reconnect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Messaging;
using Privobex.BuildMaster.Licensing;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Security;
using Privobex.Web.ClientResources;
using Privobex.BuildMaster.ClusterManagement;
using SimpleHtml = Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ClusterManagement
{
    /// <summary>
    /// Access to the page needs the ManageServers task, and the same task is checked again on each
    /// Ajax handler below.
    /// </summary>
    [PageTitle("Cluster Management")]
    [CanonicalUrl("/administration/cluster")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageServers)]
    internal sealed class ClusterManagementPage : BuildMasterSimplePage
    {
        /// <summary>
        /// Other pages use this URL to link here; it is built from this page type by
        /// HttpArgumentProvider.
        /// </summary>
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ClusterManagementPage>();

        /// <summary>
        /// Does the whole page build in one pass: load nodes, compute health per server, probe
        /// service messengers, then assemble the server table and the summary controls.
        /// </summary>
        protected override async Task CreateChildControlsAsync()
        {
            var allNodes = await DB.ClusterNodes_GetNodesAsync();
            // Each anonymous item is one server name with its first web ("W") and first service
            // ("S") node. Web nodes warn after one day without an update. Service nodes warn when
            // any is older than FailoverStaleTimer minutes and error only when all are older than
            // three times that. For example, with a timer of 5, a service heartbeat 10 minutes old
            // warns and one 20 minutes old errors. Because All is true on an empty sequence, a
            // server with no service node counts as ServiceNodeInError.
            var nodes = allNodes
                .Select(data => new { data, config = TryCreateConfig(data) })
                .GroupBy(s => s.data.Node_Name)
                .Select(g => new
                {
                    ServerName = g.Key,
                    WebNode = g.FirstOrDefault(s => s.data.NodeType_Code == "W"),
                    WebNodeInWarn = g.Where(nodeInfo => nodeInfo.data.NodeType_Code == "W").Any(nodeInfo => nodeInfo.data.LastUpdated_Date < DateTime.UtcNow.AddDays(-1)),
                    ServiceNode = g.FirstOrDefault(s => s.data.NodeType_Code == "S"),
                    ServiceNodeInError = g.Where(nodeInfo => nodeInfo.data.NodeType_Code == "S").All(nodeInfo => nodeInfo.data.LastUpdated_Date < DateTime.UtcNow.AddMinutes(-BuildMasterConfig.Service.FailoverStaleTimer * 3)),
                    ServiceNodeInWarn = g.Where(nodeInfo => nodeInfo.data.NodeType_Code == "S").Any(nodeInfo => nodeInfo.data.LastUpdated_Date < DateTime.UtcNow.AddMinutes(-BuildMasterConfig.Service.FailoverStaleTimer))
                })
                .ToList();
            // The four header columns must match the four cells each row ends up with: server (web
            // row only, spanning both rows), component, details and action.
            var nodeTable = new StyledTable(new StyledTableHeaderRow("Server", "Component", "Health & Verification", ""))
            {
                ID = "tblServers"
            };

            // Only service nodes are probed, because only they get a messenger line in the details
            // cell below; the result is the set of node ids that answered a heartbeat.
            var inclusedEndpoints = await GetInclusedMessengerEndpointsAsync(allNodes.Where(n => n.NodeType_Code == "S"));

            foreach (var serverGroup in nodes)
            {
                var webNode = serverGroup.WebNode;
                var serviceNode = serverGroup.ServiceNode;
                // Platform and IP addresses shown for the server come from the web node's
                // configuration when readable, otherwise from the service node's.
                var serverNode = webNode?.config ?? serviceNode?.config;

                var serverCell = new StyledTableCell(
                    new SimpleHtml.Div(
                        serverGroup.ServiceNodeInWarn || serverGroup.WebNodeInWarn
                            ? new SimpleHtml.B(Warn(serverGroup.ServerName))
                            : new SimpleHtml.B(serverGroup.ServerName)
                    )
                )
                {
                    // The server cell spans the web row and the service row, so the service row
                    // gets no server cell of its own.
                    Attributes =
                    {
                        { "rowspan", "2" }
                    }
                };
                if (serverNode == null)
                {
                    serverCell.Controls.Add(Error("Unknown configuration"));
                }
                else
                {
                    serverCell.Controls.Add(
                        new SimpleHtml.Div(new SimpleHtml.I(serverNode.Platform)),
                        new SimpleHtml.Ul(serverNode?.IpAddresses.Select(s=>new SimpleHtml.Li(s)))
                    );
                }

                // The web row starts with the shared server cell; the service row starts empty,
                // with its first cell falling under the spanned column.
                var webRow = new StyledTableRow(serverCell);
                var serviceRow = new StyledTableRow();
                // The bottom border marks where one server's two-row block ends.
                serviceRow.Style = "border-bottom: solid 1px black;";

                nodeTable.Rows.Add(webRow, serviceRow);

                if (webNode == null)
                    webRow.Cells.Add(new StyledTableCell(Error("Web")));
                else if (serverGroup.WebNodeInWarn)
                    webRow.Cells.Add(new StyledTableCell(Warn("Web")));
                else
                    webRow.Cells.Add(new StyledTableCell(Info("Web")));

                // A missing service node and an all-stale service node both show as an error.
                if (serviceNode == null || serverGroup.ServiceNodeInError)
                    serviceRow.Cells.Add(new StyledTableCell(Error("Service")));
                else if (serverGroup.ServiceNodeInWarn)
                    serviceRow.Cells.Add(new StyledTableCell(Warn("Service")));
                else
                    serviceRow.Cells.Add(new StyledTableCell(Info("Service")));

                // Walks the web and service pairs with the same steps, so both rows get a details
                // cell and an action cell even when the node is missing.
                foreach (var nodeWithRow in new[] { (webNode, webRow), (serviceNode, serviceRow) })
                {
                    var nodeInfo = nodeWithRow.Item1;
                    var row = nodeWithRow.Item2;

                    var nodeConfig = nodeInfo?.config;

                    var detailsCell = new StyledTableCell();
                    row.Cells.Add(detailsCell);
                    // A null configuration has two causes: no node of that type exists for the
                    // server, or the node exists but its stored configuration could not be
                    // deserialized.
                    if (nodeConfig == null)
                    {
                        if (nodeInfo == null)
                        {
                            detailsCell.Controls.Add(Error("Component not registered (unknown status)."));
                        }   
                        else
                        {
                            detailsCell.Controls.Add(Error("Error reading component configuration. Restart the component to resolve."));
                        }
                        
                    }
                    else
                    {
                        // Only the warning flag of the row's own node type counts here. For
                        // service nodes, the stricter error flag decides whether a stale heartbeat
                        // shows as an error or a warning.
                        if ((nodeInfo?.data.NodeType_Code ?? "N") == "S" && serverGroup.ServiceNodeInWarn ||
                            (nodeInfo?.data.NodeType_Code ?? "N") == "W" && serverGroup.WebNodeInWarn)
                        {
                            if (nodeInfo.data.NodeType_Code == "S" && serverGroup.ServiceNodeInError)
                            {
                                detailsCell.Controls.Add(new SimpleHtml.Div(Error("Stale heartbeat: " + WUtil.FormatUtcDateTime(nodeInfo.data.LastUpdated_Date, DateTimeFormat.ISO8601DateTime))));
                            }
                            else
                            {
                                detailsCell.Controls.Add(new SimpleHtml.Div(Warn("Stale heartbeat: " + WUtil.FormatUtcDateTime(nodeInfo.data.LastUpdated_Date, DateTimeFormat.ISO8601DateTime))));
                            }
                        }
                        else
                        {
                            detailsCell.Controls.Add(new SimpleHtml.Div(Success("Recent heartbeat: " + WUtil.FormatUtcDateTime(nodeInfo.data.LastUpdated_Date, DateTimeFormat.ISO8601DateTime))));
                        }
                        // Versions are compared with the configuration of the process rendering
                        // this page, so any component on another version is flagged.
                        if (nodeConfig.ApplicationVersion == ClusterNodeConfiguration.Current.ApplicationVersion)
                        {
                            detailsCell.Controls.Add(new SimpleHtml.Div(Success($"v{nodeConfig.ApplicationVersion}")));
                        }
                        else
                        {
                            detailsCell.Controls.Add(new SimpleHtml.Div(Warn($"Unexpected version: v{nodeConfig.ApplicationVersion}")));
                        }

                        // The flag comes from the node's own stored configuration; a false value
                        // shows as a decryption error for that component.
                        if (nodeConfig.AesEncryptedValid)
                        {
                            detailsCell.Controls.Add(new SimpleHtml.Div(Success("Encryption key consistent")));
                        }
                        else
                        {
                            detailsCell.Controls.Add(new SimpleHtml.Div(Error("Encryption key decryption failure")));
                        }

                        // Only service components get a messenger line, paired with a modal link
                        // to change their messenger endpoint.
                        if (nodeInfo.data.NodeType_Code == "S")
                        {
                            var endpoint = nodeInfo.data.GetMessengerEndpoint(false);
                            var configure = new ModalHyperLink(ConfigureNodeMessengerEndpointPage.BuildUrl(nodeInfo.data.ClusterNode_Id), "[change]");
                            // Success here means the node answered the heartbeat probe made
                            // earlier in this method, not merely that an endpoint is configured.
                            if (inclusedEndpoints.Contains(nodeInfo.data.ClusterNode_Id))
                            {
                                detailsCell.Controls.Add(new SimpleHtml.Div(Success("Service messenger: " + AH.CoalesceString(endpoint, "connected")), " ", configure));
                            }
                            else
                            {
                                detailsCell.Controls.Add(new SimpleHtml.Div(Error("Cannot connect to service messenger: " + AH.CoalesceString(endpoint, "not connected")), " ", configure));
                            }
                        }
                    }

                    // A missing node still gets an empty cell, so the row keeps the same column
                    // count as the header.
                    if (nodeInfo == null)
                    {
                        row.Cells.Add(new StyledTableCell());
                    }
                    else
                    {
                        // The delete action is keyed by server name and type code, the same pair
                        // the table is grouped on. The button is hidden without ManageServers, and
                        // the page refreshes after the dialog closes.
                        row.Cells.Add(new StyledTableCell(
                            new ActionButtonContainer(
                                new SmallDeleteActionButton(ActionHandlerDirective.Create<string, string>(DeleteNode, serverGroup.ServerName, nodeInfo.data.NodeType_Code)) {
                                    Visible = WebUserContext.CanPerformTask(BuildMasterSecuredTask.ManageServers),
                                    RefreshOnClose = true,
                                    ConfirmationMessage = "Are you sure you want to delete this component information? This should only be done for inactive components that you've removed."
                                }
                            )
                        ));
                    }
                }
            }

            // Primary servers are read from every node row, so a name appears once for each of its
            // rows that carries the primary flag.
            var primaryNodeNames = allNodes.Where(s => s.Primary_Indicator).Select(s=>s.Node_Name).ToList();
            // With failover enabled, exactly one primary is expected; zero or several show an
            // error listing the names. Without failover, the summary shows the machine name of the
            // server rendering this page.
            var primaryNodeContent = BuildMasterConfig.Service.HighAvailabilityMode
                ? primaryNodeNames.Count == 1 ? Info(primaryNodeNames.First()) : primaryNodeNames.Count == 0 ? Error("No primary service component") : Error("Multiple service components are primary: " + string.Join(",", primaryNodeNames))
                : Info(Environment.MachineName);

            // Backup servers are those whose first service node is not marked primary; servers
            // without a service node are left out.
            var failOverNodes = nodes.Where(s => s.ServiceNode != null && !s.ServiceNode.data.Primary_Indicator).ToList();

            object backupNodesContent;
            // The backup list is judged only in failover mode. Each backup is coloured by its
            // service heartbeat state, with error checked before warning.
            if (!BuildMasterConfig.Service.HighAvailabilityMode)
                backupNodesContent = Warn("Secondary service components are only available when automatic failover is enabled");
            else if (failOverNodes.Count == 0)
                backupNodesContent = Error("No secondary service components in the cluster");
            else
                backupNodesContent = new SimpleHtml.Span(failOverNodes.Select(s => s.ServiceNodeInError ? Error(s.ServerName) : s.ServiceNodeInWarn ? Warn(s.ServerName) : Success(s.ServerName)));

            this.MainContent.Add(
                new BreadcrumbBanner
                {
                    { "Admin", AdministrationOverviewPage.BuildUrl() },
                    { this.Title, "" }
                },
                new ContentContainer(
                    new InfoBox(
                        InfoBoxType.SpecialInformation,
                        "BuildMaster can be configured as a server cluster, over any number of servers for both ",
                        PrivobexDocsLink.HighAvailability("load-balancing and automatic failover"),
                        " purposes. This page lists the components (i.e. Web or Service components of a BuildMaster server) that have self-registered in the ",
                        "cluster."
                    ),
                    new InfoBox(
                        InfoBoxType.Instruction,
                        PrivobexDocsLink.HighAvailability("Load-balancing and automatic failover"),
                        " is not available in BuildMaster Free. You can ",
                        new ModalHyperLink(AddManualNode.BuildUrl(), "manually add a component")
                        {
                            RefreshOnClose = true
                        },
                        " to see what this page might look like if multiple components were registered."
                    )
                    {
                        // These instruction boxes appear only on the free edition or with invalid
                        // licensing, pointing to a manual component added for preview.
                        Visible = LicensingInformation.IsFreeEditionOrInvalid
                    },
                    new TitledContainer(
                        "Cluster Configuration",
                        new StyledTable(
                            new StyledTableRow("Servers in cluster", nodes.Count, ""),
                            new StyledTableRow("Load balancing", BuildMasterConfig.Web.LoadBalancingMode ? Success("Enabled") : Warn("Disabled"), new ModalHyperLink(ChangeAvailabilityPage.BuildUrl(false), "change").ToSecuredLink(BuildMasterSecuredTask.ManageServers)),
                            new StyledTableRow("Automatic failover", BuildMasterConfig.Service.HighAvailabilityMode ? Success("Enabled") : Warn("Disabled"), new SimpleHtml.Div(new ModalHyperLink(ConfigureFailOver.BuildUrl(), "configure").ToSecuredLink(BuildMasterSecuredTask.ManageServers), " | ", new ModalHyperLink(ChangeAvailabilityPage.BuildUrl(true), "change").ToSecuredLink(BuildMasterSecuredTask.ManageServers))),
                            new StyledTableRow("Primary server", primaryNodeContent, ""),
                            new StyledTableRow("Backup servers", backupNodesContent, "")
                        )
                        {
                            ID = "tblClusterInfo"
                        }
                    ),
                    new TitledContainer("Servers in Cluster", nodeTable),
                    new ActionButtonContainer(new ActionButtonLink(ActionHandlerDirective.CreateAsync(ReconnectMessengersAsync), "Reconnect Service Messengers")),
                    new InfoBox(InfoBoxType.Instruction, new SimpleHtml.B("Load Balancing and High Availability"), " are only available in BuildMaster Enterprise. You can ", new ModalHyperLink(AddManualNode.BuildUrl(), "manually add a component") { RefreshOnClose = true }, " to see what this page might look like if multiple components were registered.") { Visible = LicensingInformation.IsFreeEditionOrInvalid }
                )
            );
        }

        /// <summary>
        /// The four helpers differ only in block type. All make non-solid InfoBlocks, so every
        /// status on the page has the same look.
        /// </summary>
        private static InfoBlock Error(string text) => new InfoBlock(text) { BlockType = InfoBlockType.Error, Solid = false };
        private static InfoBlock Warn(string text) => new InfoBlock(text) { BlockType = InfoBlockType.Warning, Solid = false };
        private static InfoBlock Success(string text) => new InfoBlock(text) { BlockType = InfoBlockType.Success, Solid = false };
        private static InfoBlock Info(string text) => new InfoBlock(text) { BlockType = InfoBlockType.Information, Solid = false };

        /// <summary>
        /// The third argument passed is false. Callers treat a null result as a configuration that
        /// could not be read and show a restart hint.
        /// </summary>
        private static ClusterNodeConfiguration TryCreateConfig(ClusterNodes node)
        {
            Persistence.TryDeserializeFromPersistedObjectXml(node.Node_Configuration, out ClusterNodeConfiguration config, false);
            return config;
        }
        /// <summary>
        /// Returns ids of nodes that answered a heartbeat. When the messenger is not an aggregate
        /// client, nothing is probed and the set stays empty, so every service node shows as unable
        /// to connect.
        /// </summary>
        private static async Task<SortedSet<int>> GetInclusedMessengerEndpointsAsync(IEnumerable<ClusterNodes> nodes)
        {
            var inclused = new SortedSet<int>();

            if (BuildMasterServiceMessenger.Messenger is AggregateServiceMessengerClient aggregateClient)
            {
                // Refreshes the client's node list (with false, unlike the reconnect handler's
                // true) before sending, so messages can target current nodes.
                await aggregateClient.UpdateAsync(false).ConfigureAwait(false);

                // Heartbeats go out in parallel; WhenAll waits for all of them before the set is
                // returned.
                await Task.WhenAll(nodes.Select(async node =>
                {
                    try
                    {
                        await aggregateClient.SendMessageWithResponseAsync(node.ClusterNode_Id, new HeartbeatMessage()).ConfigureAwait(false);
                        // Several probe continuations may add ids at once, and SortedSet is not
                        // thread-safe, so additions are serialized on the set itself.
                        lock (inclused)
                            inclused.Add(node.ClusterNode_Id);
                    }
                    catch { }
                })).ConfigureAwait(false);
            }

            return inclused;
        }

        /// <summary>
        /// Removes the stored record for one component type on one server. The page then re-renders
        /// from the database, so that component no longer appears.
        /// </summary>
        [AjaxMethod]
        [SecuredTaskRequired(BuildMasterSecuredTask.ManageServers)]
        private static void DeleteNode(string serverName, string nodeType) => DB.ClusterNodes_DeleteNode(serverName, nodeType);

        /// <summary>
        /// Does the same update as the probe, but with true. When the messenger is not an aggregate
        /// client, this does nothing.
        /// </summary>
        [AjaxMethod]
        [SecuredTaskRequired(BuildMasterSecuredTask.ManageServers)]
        private static async Task ReconnectMessengersAsync()
        {
            if (BuildMasterServiceMessenger.Messenger is AggregateServiceMessengerClient aggregateClient)
                await aggregateClient.UpdateAsync(true);
        }

        /// <summary>
        /// Adds the page stylesheet, whose path sits beside this source file's path.
        /// </summary>
        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(new StylesheetResource("/pages/administration/clustermanagement/clustermanagementpage.cs.css"));
        }
    }
}
