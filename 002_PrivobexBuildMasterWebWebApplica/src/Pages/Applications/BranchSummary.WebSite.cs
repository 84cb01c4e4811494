/*
 * Renders a repository monitor's branch states as a branch/commit table, with master or default
 * first and the rest by name. The constructor sorts the states and keeps one more than the
 * requested count. InitializeAsync shows at most that count and uses the extra state only to
 * decide whether to add a "view all" link to RepositoryMonitorStatesPage. A null count shows every
 * branch with no link.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using static Privobex.BuildMaster.Data.DB;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Controls;
using Privobex.Extensibility.RepositoryMonitors;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications
{
    internal sealed class BranchSummary : SimplePageControl
    {
        /// <summary>
        /// Anchored and case-insensitive: "Master" and "DEFAULT" sort first, "master-old" does not.
        /// </summary>
        private static readonly Regex defaultBranchRegex = new Regex("^(master|default)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private readonly int branchCount;
        /// <summary>
        /// Used only for its RepositoryMonitor_Id in the "view all" link.
        /// </summary>
        private readonly RepositoryMonitors_Extended m;
        private readonly RepositoryMonitorStates[] states;

        public BranchSummary(RepositoryMonitors_Extended m, IList<RepositoryMonitorStates> states, int? branchCount)
        {
            // A null count becomes int.MaxValue, so the later Take and length comparison need no
            // null handling.
            this.branchCount = branchCount ?? int.MaxValue;
            this.m = m;
            // Keeping count + 1 detects overflow without holding every state. With a count of 3
            // and 10 states, 4 are kept, 3 are shown, and the fourth triggers the link.
            this.states = states
                .OrderBy(s => defaultBranchRegex.IsMatch(s.Branch_Name) ? 0 : 1)
                .ThenBy(s => s.Branch_Name)
                .Take((!branchCount.HasValue) ? int.MaxValue : branchCount.Value + 1)
                .ToArray();
        }

        public bool ShowHeader { get; set; }

        protected override async Task InitializeAsync()
        {
            await base.InitializeAsync();
            // With no states, a short message replaces the table.
            if (this.states.Length == 0)
            {
                this.Controls.Add(new I("no branches recorded"));
                return;
            }

            var table = new StyledTable();
            if (this.ShowHeader)
            {
                table.Rows.Add(new StyledTableHeaderRow("Branch", "Commit"));
            }
            // Drops the extra state the constructor kept, so only branchCount rows appear.
            foreach (var s in this.states.Take(this.branchCount))
            {
                // Each state's commit is stored as persisted object XML and turned back into a
                // RepositoryCommit for its description.
                var commit = s.RepositoryState_Configuration.DeserializeFromPersistedObjectXml<RepositoryCommit>(true);
                table.Rows.Add(
                    new StyledTableRow(s.Branch_Name, commit.GetFriendlyDescription())
                );
            }

            // True only when the constructor kept more states than will be shown.
            if (this.states.Length > this.branchCount)
            {
                table.Rows.Add(
                    new StyledTableRow(
                        new StyledTableCell(
                            new SecuredModalHyperLink
                            {
                                InnerText = "view all",
                                Href = RepositoryMonitorStatesPage.BuildUrl(this.m.RepositoryMonitor_Id),
                            }
                        )
                        {
                            // Spans both columns so the link sits right-aligned under the table.
                            ColumnSpan = 2,
                            Style = "text-align:right;"
                        }
                    )
                );
            }

            this.Controls.Add(table);
        }
    }
}
