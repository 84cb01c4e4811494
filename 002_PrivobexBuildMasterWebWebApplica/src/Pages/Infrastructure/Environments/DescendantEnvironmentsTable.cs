/*
 * Table that lists the environments beneath a start environment in tree order. Each row has a name
 * link, a server-count link and a delete button. The constructor builds the environment tree,
 * picks the start node and walks it depth-first. A placeholder row is added when only the header
 * was produced.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Environments;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers;
using Privobex.Web.Controls;
using Layout = Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Security;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Environments
{
    internal sealed class DescendantEnvironmentsTable : StyledTable
    {
        /// <summary>
        /// Start node of the walk: its own row is skipped, and row depths are measured from it.
        /// </summary>
        private readonly EnvironmentTreeNode rootNode;

        public DescendantEnvironmentsTable(Environments_Extended rootEnvironment = null)
        {
            this.Rows.Add(new StyledTableHeaderRow("Name", "Servers", ""));

            var tree = EnvironmentTree.Create();
            var rootNode = tree.TryGetNode(rootEnvironment);
            // When TryGetNode returns null, the whole tree from its root is listed.
            this.rootNode = rootNode ?? tree.Root;

            this.AddRowsRecursive(this.rootNode);

            // A count of 1 means that only the header row exists.
            if (this.Rows.Count == 1)
                this.Rows.Add(new StyledTableRow(new StyledTableCell("There are no environments in this context.") { ColumnSpan = 3 }));

            this.Classes.Add("descendant-environments");
        }

        private void AddRowsRecursive(EnvironmentTreeNode node)
        {
            // Skips nodes without an environment and the start node itself, so only strict
            // descendants get rows.
            if (node.Environment != null && node.Environment.Environment_Id != this.rootNode.Environment?.Environment_Id)
            {
                // Example: with the start node at depth d, a child at d+1 gets depth 0 and a
                // grandchild at d+2 gets depth 1.
                var depth = node.Depth - this.rootNode.Depth - 1;

                // The "└ " prefix shows only for depth above 0. The delete button shows only to
                // users who can manage infrastructure while infrastructure sync is off.
                var row = new StyledTableRow(
                    new Span(
                        new Span("└ ") { Visible = depth > 0 },
                        new A(node.Environment.Environment_Name) { Href = EnvironmentPage.BuildUrl(node.Environment.Environment_Id) }
                    ),
                    new A(node.Environment.Servers_Count) { Href = ServerOverviewPage.BuildUrl(node.Environment.Environment_Id) },
                    new Layout.ActionButtonContainer(new SmallDeleteButton { Href = DeleteEnvironmentPage.BuildUrl(node.Environment.Environment_Id) }) { Visible = WebUserContext.CanPerformTask(BuildMasterSecuredTask.ManageSystemInfrastructure) && !BuildMasterConfig.InfrastructureSync.Enabled }
                );
                // The depth class lets the stylesheet indent rows by level.
                row.Classes.Add($"depth-{depth}");
                this.Rows.Add(row);
            }

            // Children are visited after their parent's row is added, giving pre-order, so each
            // row sits above its descendants.
            foreach (var child in node.Children)
                this.AddRowsRecursive(child);
        }
    }
}
