/*
 * Provides the shared base for execution detail pages. Stored log scopes and entries become
 * display objects with decoded UTF-8 text and CSS class names, and a LogTree links those scopes by
 * parent sequence into a tree. During initialization the page redirects to ExecutionInProgressPage
 * when the execution's run state code is "X", unless the query string opts out. It also registers
 * the page's stylesheet, script and optional dark-mode stylesheet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Diagnostics;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.HttpArgs;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Executions
{
    internal abstract class ExecutionDetailsPageBase : ExecutionPageBase
    {
        public sealed class PackageSetExecutionData
        {
            public string plan { get; set; }
            public string planUrl { get; set; }
            public string pipelineBlockHtml { get; set; }
            public string stage { get; set; }
            public string releaseName { get; set; }
            public string packageNumber { get; set; }
            public string executionStartDate { get; set; }
        }

        public sealed class UnitTestData
        {
            public UnitTestData(int passed, int total) {
                this.passedUnitTests = passed;
                this.totalUnitTests = total;
            }

            public int passedUnitTests { get; }
            public int totalUnitTests { get; }
            /// <summary>
            /// Only fewer passes than tests counts as "Failed", so 0 of 0, or a passed count at or
            /// above the total, reports "Succeeded".
            /// </summary>
            public string status => this.passedUnitTests < this.totalUnitTests ? "Failed" : "Succeeded";
        }

        public sealed class ScopedExecutionLogData
        {
            public ScopedExecutionLogData(ScopedExecutionLogs logScope, IEnumerable<ScopedExecutionLogEntryData> entries, ISet<int> forcedExpandScopes) {
                this.seq = logScope.Scope_Sequence;
                // A missing parent becomes 0, which is the key LogTree reads for the root's
                // children, so these scopes appear at the top level.
                this.parentSeq = logScope.Parent_Scope_Sequence ?? 0;
                this.name = PrivobexLib.UTF8Encoding.GetString(logScope.Scope_Name);
                this.start = logScope.Start_Date;
                // A scope with no end date uses the current UTC time, so its span keeps growing on
                // each render until an end is stored.
                this.end = logScope.End_Date ?? DateTime.UtcNow;
                this.maxLevel = logScope.HighestLogEntry_Level;
                this.imgCssClass = GetCssClass(logScope.HighestLogEntry_Level);

                // Scopes with entries keep them and stay expanded. Empty scopes start collapsed
                // unless their sequence is in forcedExpandScopes, so an empty scope 5 with {5}
                // forced stays open.
                if (entries.Any())
                    this.entries = entries;
                else
                    this.initiallyCollapsed = !forcedExpandScopes.Contains(logScope.Scope_Sequence);

                // This check runs after the branch above, so a top-level scope always starts
                // expanded, even when it has no entries.
                if (logScope.Parent_Scope_Sequence == null)
                    this.initiallyCollapsed = false;
            }

            public int seq { get; set; }

            public int parentSeq { get; set; }
            public string name { get; set; }
            public DateTime start { get; set; }
            public DateTime end { get; set; }
            public int? maxLevel { get; set; }
            public string imgCssClass { get; set; }
            public bool initiallyCollapsed { get; set; }
            public IEnumerable<ScopedExecutionLogEntryData> entries { get; set; }

            /// <summary>
            /// Only an exact Error or Warning level maps to a special class; null and every other
            /// level give "normal".
            /// </summary>
            private string GetCssClass(int? m) {
                if (m == (int)MessageLevel.Error)
                    return "error";
                else if (m == (int)MessageLevel.Warning)
                    return "warn";
                else
                    return "normal";
            }
        }

        public sealed class ScopedExecutionLogEntryData
        {
            public ScopedExecutionLogEntryData(ScopedExecutionLogEntries entry) {
                this.scopeSeq = entry.Scope_Sequence;
                this.seq = entry.LogEntry_Sequence;
                this.level = entry.LogEntry_Level;
                this.text = PrivobexLib.UTF8Encoding.GetString(entry.LogEntry_Text);
                this.date = WUtil.FormatUtcDateTime(entry.LogEntry_Date, DateTimeFormat.TimeOfDayOnly);
                this.cssClass = GetCssClass((MessageLevel)entry.LogEntry_Level);
            }

            public int scopeSeq { get; set; }
            public int seq { get; set; }
            public int level { get; set; }
            public string text { get; set; }
            public string date { get; set; }
            public string cssClass { get; set; }

            /// <summary>
            /// Information maps to "info"; other levels use their lowercased enum name, so Warning
            /// gives "warning" and Error gives "error".
            /// </summary>
            private string GetCssClass(MessageLevel m) {
                if (m == MessageLevel.Information)
                    return "info";
                else
                    return m.ToString().ToLower();
            }
        }

        public sealed class LogTree
        {
            /// <summary>
            /// An ILookup returns an empty sequence for a missing key, so a scope with no children
            /// ends the recursion without a check.
            /// </summary>
            private ILookup<int, ScopedExecutionLogData> scopesByParent;

            public LogTreeNode root { get; }

            public LogTree(ILookup<int, ScopedExecutionLogData> scopesByParent) {
                this.scopesByParent = scopesByParent;
                this.root = BuildTreeNodeRecursive();
            }

            /// <summary>
            /// Called with no argument, it builds the root node with null data, whose children are
            /// the scopes filed under key 0. Each child repeats the call with its own seq. Because
            /// Select is deferred, child nodes are rebuilt each time a node's children are
            /// enumerated.
            /// </summary>
            private LogTreeNode BuildTreeNodeRecursive(ScopedExecutionLogData scope = null) { 
                return new LogTreeNode(scope, this.scopesByParent[scope?.seq ?? 0].Select(this.BuildTreeNodeRecursive));
            }
        }
        public sealed class LogTreeNode
        {
            public LogTreeNode(ScopedExecutionLogData data, IEnumerable<LogTreeNode> children) {
                this.data = data;
                this.children = children;
            }

            public ScopedExecutionLogData data { get; }
            public IEnumerable<LogTreeNode> children { get; }
        }

        /// <summary>
        /// An optional yes/no query argument; it stays null when the argument is absent.
        /// </summary>
        [YNQueryStringArgument(IsOptional = true)]
        public bool? NoAutoRedirect { get; set; }

        public abstract void AddBreadcrumb();

        protected ExecutionDetailsPageBase()
        {
        }

        protected override async Task InitializeAsync()
        {
            await base.InitializeAsync();

            // Only an explicit true skips the check, so both null and false allow the redirect.
            if (this.NoAutoRedirect != true)
            {
                var info = this.ExecutionInfo;
                // This sends the request to the in-progress page for the same ExecutionId and
                // completes it, so the detail page does not render.
                if (info.RunStateCode == "X")
                    this.Context.Response.RedirectAndCompleteRequest(ExecutionInProgressPage.BuildUrl(this.ExecutionId));
            }
        }

        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(new StylesheetResource("/pages/executions/executiondetailspage.cs.css"));
            this.IncludeClientResource(new JavascriptResource("/pages/executions/executiondetailspage.cs.js"));
            // The dark-mode stylesheet is added alongside the base stylesheet, not in place of it.
            if (this.IsDarkModeEnabled)
            {
                this.IncludeClientResource(new StylesheetResource("/pages/executions/executiondetailspage.cs.darkmode.css"));
            }
        }
    }
}
