/*
 * Builds in InitializeAsync a table of repository monitors followed by webhooks, both narrowed to
 * ApplicationId when one is set. Each monitor's configuration is deserialized to find its type,
 * which decides the type column and whether branches are shown; monitors that are not scheduled
 * jobs cost one more database call each for their branch states. The refresh link of a monitor
 * calls the delegate given to the constructor with that monitor's id, while edit and delete links
 * open modal pages that refresh this page when closed. The properties must be set before
 * initialization, since they are only read there.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.RepositoryMonitors;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.AutomaticBuildTriggers;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.Extensibility.RepositoryMonitors;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    /// <summary>
    /// The automatic build triggers (repository monitors, scheduled jobs and webhooks), of one
    /// application or of all, with links to edit, refresh and delete each. Refreshing calls the
    /// [AjaxMethod] the page passes in, which checks its own privileges.
    /// </summary>
    internal sealed class AutomaticBuildTriggerTable : SimplePageControl
    {
        /// <summary>Branches shown per monitor before the "view all" link.</summary>
        private const int BranchCount = 5;
        /// <summary>
        /// The table makes no privilege check of its own; it only passes this delegate and a
        /// monitor id to ActionHandlerDirective.
        /// </summary>
        private readonly Action<int> refreshRepositoryMonitor;

        public AutomaticBuildTriggerTable(Action<int> refreshRepositoryMonitor)
        {
            this.refreshRepositoryMonitor = refreshRepositoryMonitor;
        }

        /// <summary>Only this application's triggers; all when null.</summary>
        public int? ApplicationId { get; set; }
        /// <summary>Leaves out the application column (for a page of one application).</summary>
        public bool HideScope { get; set; }
        /// <summary>
        /// False passes true to the database call, so only active monitors are fetched; it has no
        /// effect on webhooks.
        /// </summary>
        public bool IncludeInactive { get; set; }

        protected override async Task InitializeAsync()
        {
            // The base initialization runs first, before this control adds its own children.
            await base.InitializeAsync();

            // The database returns monitors of every application, and the ApplicationId filter is
            // applied afterwards in memory.
            var monitors = (await DB.RepositoryMonitors_GetRepositoryMonitorsAsync(!this.IncludeInactive))
                .Where(m => this.ApplicationId == null || m.Application_Id == this.ApplicationId)
                .ToList();
            var webhooks = (await DB.Webhooks_GetWebhooksAsync())
                .Where(w => this.ApplicationId == null || w.Application_Id == this.ApplicationId)
                .ToList();

            // With nothing to list, a short italic note is shown instead of a header-only table.
            if (monitors.Count == 0 && webhooks.Count == 0)
            {
                this.Controls.Add(new P(new I("There are no automatic build triggers.")));
                return;
            }

            var table = new StyledTable();
            // With HideScope the header gets a null cell, and every row passes null in the same
            // place, so the six columns stay lined up.
            table.Rows.Add(new StyledTableHeaderRow(new object[] { "Name", "Type", this.HideScope ? null : "Application", "Branches", "Last Checked", string.Empty }));

            foreach (var m in monitors)
            {
                // A configuration that can't be read (its type gone) shows as an unknown type.
                Persistence.TryDeserializeFromPersistedObjectXml<RepositoryMonitor>(m.RepositoryMonitor_Configuration, out var definition);
                // When deserialization fails, definition and type are null, so the row shows
                // "unknown type" and, being not scheduled, still gets a branch summary.
                var type = definition?.GetType();
                // Comparing with true covers a type without the attribute, which counts as not
                // scheduled.
                var scheduled = type?.GetCustomAttribute<RepositoryMonitorPropertiesAttribute>()?.UseScheduleUI == true;

                object branches = string.Empty;
                // Scheduled jobs watch no repository, so they have no branches to show.
                if (!scheduled)
                {
                    // One extra query per non-scheduled monitor, only to get its branch states.
                    var states = (await DB.RepositoryMonitors_GetRepositoryMonitorAsync(m.RepositoryMonitor_Id)).RepositoryMonitorStates;
                    // At most BranchCount (5) branches are shown before the "view all" link.
                    branches = new BranchSummary(m, states, BranchCount);
                }

                // The " (inactive)" span and the last check result paragraph are always built but
                // hidden when the monitor is active or the result text is empty.
                table.Rows.Add(
                    new StyledTableRow(
                        new StyledTableCell(
                            new ModalHyperLink(EditRepositoryMonitorPage.BuildUrl(m.RepositoryMonitor_Id), m.RepositoryMonitor_Name) { RefreshOnClose = true },
                            new Span(" (inactive)") { Visible = !m.Active_Indicator }
                        ),
                        type == null ? "unknown type" : (type.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? type.Name),
                        this.HideScope ? null : (m.Application_Name ?? "(global)"),
                        branches,
                        new StyledTableCell(
                            new Span(m.LastChecked_Date?.ToLocalTime().ToString() ?? "never"),
                            new P(m.LastCheck_Result_Text) { Visible = !string.IsNullOrEmpty(m.LastCheck_Result_Text) }
                        ),
                        new StyledTableCell(
                            new ActionHyperLink(ActionHandlerDirective.Create(this.refreshRepositoryMonitor, m.RepositoryMonitor_Id), "refresh"),
                            " ",
                            new ModalHyperLink(DeleteRepositoryMonitorPage.BuildUrl(m.RepositoryMonitor_Id), "delete") { RefreshOnClose = true }
                        )
                    )
                );
            }

            // Webhooks have no configuration, branches or checks here, so they get only a name, a
            // fixed type, and a delete link.
            foreach (var w in webhooks)
            {
                table.Rows.Add(
                    new StyledTableRow(
                        w.Webhook_Name,
                        "Webhook",
                        this.HideScope ? null : (w.Application_Name ?? "(global)"),
                        string.Empty,
                        string.Empty,
                        new ModalHyperLink(DeleteWebhookPage.BuildUrl(w.Webhook_Id), "delete") { RefreshOnClose = true }
                    )
                );
            }

            // The table is added only after every row is built, so it appears once, complete.
            this.Controls.Add(table);
        }
    }
}
