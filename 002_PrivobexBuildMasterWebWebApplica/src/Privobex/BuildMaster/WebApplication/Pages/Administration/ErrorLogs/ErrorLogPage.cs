/*
 * Shows an administration page listing stored log messages. Optional query-string arguments filter
 * the list by count, category and minimum severity. CreateChildControls builds three selects that
 * show those arguments, builds the table with CreateTable, and registers the selects with a
 * SimpleFilter around the table. Each row opens the full entry in a modal and has its own delete
 * button, and a separate button deletes every message; both redraw the table when they finish. The
 * two delete handlers are static Ajax methods that require a different secured task from the one
 * needed to view the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ErrorLogs;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.WebApplication.Pages.Administration.ErrorLogs
{
    [PageTitle("Diagnostic Center")]
    [CanonicalUrl("/administration/logs")]
    [AlternateUrl("/administration/error-log", CopyQueryString = true, RedirectType = RedirectType.Permanent)]
    [SecuredTaskRequired(BuildMasterSecuredTask.Administration_Logs_View)]
    internal sealed class ErrorLogPage : BuildMasterSimplePage
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ErrorLogPage>();

        /// <summary>
        /// Defaults to 25, the same count the count select offers as its first option with an empty
        /// value.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? Count { get; set; } = 25;
        [QueryStringArgument(IsOptional = true)]
        public string Category { get; set; }
        /// <summary>
        /// Defaults to the configured minimum log level, raised to at least 20: a configured level
        /// of 10 gives 20 (Warning), and 30 gives 30 (Error).
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? MinimumSeverity { get; set; } = Math.Max(BuildMasterConfig.Diagnostics.MinimumLogLevel, 20);

        private Element CreateTable()
        {
            var tblEvents = new StyledTable(
                new StyledTableHeaderRow(
                    "Message",
                    "Category",
                    "Date",
                    ""
                ))
            { ID = "tblEvents" };

            // Only the levels 0, 10, 20 and 30 have entries, so the indexer lookup below throws
            // KeyNotFoundException for a message with any other Message_Level.
            var severityMap = new Dictionary<int, InfoBlockType>
            {
                {0, InfoBlockType.None},
                {10, InfoBlockType.Remark},
                {20, InfoBlockType.Warning},
                {30, InfoBlockType.Error}
            };

            // Set when the query returns at least one message, so that a placeholder row can be
            // added when it returns none.
            bool areAnyErrors = false;
            // A missing or empty Category passes null, the value "(none)" passes an empty string,
            // and any other value is passed unchanged. "(none)" is the label the category select
            // gives to categories without a name.
            foreach (var e in DB.Context.Default.LogMessages_GetMessages(this.Count, this.MinimumSeverity, string.IsNullOrEmpty(this.Category) ? null : (this.Category == "(none)" ? "" : this.Category), null, null, null))
            {
                areAnyErrors = true;
                tblEvents.Rows.Add(
                    new StyledTableRow(
                        new InfoBlock(new ModalHyperLink(ViewErrorLogEntryPage.BuildUrl(e.LogMessage_Id), e.Message_Text)
                        {
                            Style = "color:inherit;"
                        })
                        {
                            // The inline style keeps long messages on one line, cut off with an
                            // ellipsis at 500px.
                            Solid = false,
                            BlockType = severityMap[e.Message_Level],
                            Style = "max-width: 500px; white-space: nowrap; overflow:hidden; text-overflow: ellipsis;"
                        },
                        AH.CoalesceString(e.Category_Name, "-"),
                        WUtil.FormatUtcDateTime(e.Logged_Date),
                        new SmallDeleteActionButton(ActionHandlerDirective.Create<int>(DeleteLogMessage, e.LogMessage_Id))
                        {
                            UpdateOnClose = tblEvents
                        }
                    )
                );
            }

            if (!areAnyErrors)
            {
                // ColumnSpan 4 covers all four header columns, including the unlabelled action
                // column.
                tblEvents.Rows.Add(new StyledTableRow(new StyledTableCell("There are no errors to display.") { ColumnSpan = 4 }));
            }

            return tblEvents;
        }

        protected override void CreateChildControls()
        {
            // The "25" option has an empty value, so choosing it leaves Count unset and the
            // property default of 25 applies.
            var ctlCountFilter = new Select(
                new Option("25", ""),
                new Option("50"),
                new Option("100"),
                new Option("1000")
            )
            {
                SelectedValue = this.Count?.ToString()
            };
            // Begins with an "all" option whose value is empty, followed by each stored category;
            // categories with no name are shown as "(none)", which matches the special case in
            // CreateTable.
            var ctlCategoryFilter = new Select(
                new[] { new Option("all", "") }.Concat(DB.LogMessages_GetCategories().Select(c => new Option(AH.CoalesceString(c.Category_Name, "(none)")))))
            {
                SelectedValue = this.Category
            };
            // Hides levels below the configured minimum log level. For example, with a configured
            // level of 20 only Warning and Error are visible.
            var ctlMinimumSeverity = new Select(
                new Option("Debug", 0.ToString())
                {
                    Visible = BuildMasterConfig.Diagnostics.MinimumLogLevel <= 0
                },
                new Option("Information", 10.ToString())
                {
                    Visible = BuildMasterConfig.Diagnostics.MinimumLogLevel <= 10
                },
                new Option("Warning", 20.ToString())
                {
                    Visible = BuildMasterConfig.Diagnostics.MinimumLogLevel <= 20
                },
                new Option("Error", 30.ToString())
                {
                    Visible = BuildMasterConfig.Diagnostics.MinimumLogLevel <= 30
                }
            )
            {
                SelectedValue = this.MinimumSeverity?.ToString()
            };

            var ctlTable = this.CreateTable();

            // The filter keys are the same names as the query-string properties Count, Category
            // and MinimumSeverity.
            var ctlFilter = new SimpleFilter(ctlTable);
            ctlFilter.Add("Count", ctlCountFilter);
            ctlFilter.Add("Category", ctlCategoryFilter);
            ctlFilter.Add("MinimumSeverity", ctlMinimumSeverity);
            // Only the filter goes into the head content; the same three select instances are
            // placed in the banner below.
            this.HeadContent.Add(ctlFilter);

            this.MainContent.Add(
                new Banner(
                    new BannerSection(
                        new Breadcrumb().Add(rootText: "Administration", rootUrl: AdministrationOverviewPage.BuildUrl()),
                        new H1(this.Title)
                    ),
                    new BannerSection("Count:", ctlCountFilter),
                    new BannerSection("Category:", ctlCategoryFilter),
                    new BannerSection("Minimum Severity:", ctlMinimumSeverity)
                ),
                new ContentContainer(
                    new UnderlinedTabs(
                        new Tab("Log Messages", BuildUrl(), true),
                        new Tab("Customer Experience & Improvement", CeipPage.BuildUrl(), false)
                    ),
                    ctlTable,
                    new ActionButtonContainer(
                        new ActionButtonLink(ActionHandlerDirective.Create(DeleteAllMessages), "Delete All Messages")
                        { UpdateOnClose = ctlTable }
                        .AddClass("button")
                        .AddClass("solid")
                        .AddClass("red")
                    )
                )
            );
        }

        /// <summary>
        /// Requires Admin_ConfigureBuildMaster, not the Administration_Logs_View task required to
        /// view the page.
        /// </summary>
        [AjaxMethod]
        [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
        private static void DeleteLogMessage(int id)
        {
            DB.LogMessages_DeleteMessages(id);
        }
        [AjaxMethod]
        [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
        private static void DeleteAllMessages()
        {
            // Passing null to the same call used for a single delete removes all messages.
            DB.LogMessages_DeleteMessages(null);
        }

        protected override void AddSideBySideResources()
        {
            // Stylesheet and script are loaded from paths named after this page.
            this.IncludeClientResource(new StylesheetResource("/pages/administration/errorlogs/errorlogpage.cs.css"));
            this.IncludeClientResource(new JavascriptResource("/pages/administration/errorlogs/errorlogpage.cs.js"));
        }
    }
}
