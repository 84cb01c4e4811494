/*
 * Renders the details page for one execution: a banner or breadcrumb chosen by the execution's
 * mode, a table of execution facts, tabs for related executions, a collapsible tree of log scopes
 * and action buttons. CreateChildControls drives the flow: it sets the title, calls AddBreadcrumb,
 * builds the details table through GetContentContainer and GetRelatedTabs, then builds the log
 * tree with CreateLogTree and renders it recursively with RenderLogTree. The rendered tree gets a
 * script call that points at the GetLogEntries Ajax method, which loads one scope's entries after
 * checking the caller's privileges again. ExecutionInfo is the shared state that nearly every
 * method reads; CreateChildControls throws a 404 before anything else runs when it is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.CoreLayout;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Executions;
using Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api;
using Privobex.Diagnostics;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Scripting;
using Privobex.Web.Scripting.Html;
using Privobex.BuildMaster.Web.Security;
using Li = Privobex.Web.Controls.SimpleHtml.Li;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Executions
{
    [CanonicalUrl("/executions/execution-details")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ExecutionDetailsPage_View)]
    internal sealed class ExecutionDetailsPage : ExecutionDetailsPageBase, ISecuredByApplicationShim, ISecuredByEnvironment
    {
        /// <summary>
        /// Both interface properties return null when no execution was found, because of the
        /// null-conditional access on ExecutionInfo.
        /// </summary>
        public int? ApplicationId => this.ExecutionInfo?.ApplicationId;

        public PrimaryApplicationNavigationCategory? ApplicationNavigationCategory => null;

        public int? EnvironmentId => this.ExecutionInfo?.EnvironmentId;

        /// <summary>
        /// Related-execution tabs pass true for noAutoRedirect; when the argument is left null it
        /// is still handed to HttpArgumentProvider as is.
        /// </summary>
        public static string BuildUrl(int executionId, bool? noAutoRedirect = null)
        {
            return HttpArgumentProvider.BuildUrl<ExecutionDetailsPage>(Arg("ExecutionId", executionId), Arg("NoAutoRedirect", noAutoRedirect));
        }

        public override BuildMasterExecutionInfo GetExecutionInfo()
        {
            // Loads the execution row for the page's ExecutionId and wraps it with the default
            // data context, so CreateChildControls can check the result for null.
            var executionData = DB.Executions_GetExecution(executionId: this.ExecutionId);

            return BuildMasterExecutionInfo.Create(executionData, DB.Context.Default);
        }

        public override void AddBreadcrumb()
        {
            // Each mode code matches at most one of these four comparisons, so at most one detail
            // lookup returns a row: B loads the pipeline stage target execution, D the database
            // change script execution, M the manual execution and S the pipeline stage deployment
            // execution.
            var pipelineStageDetails = this.ExecutionInfo.ModeCode == "B" ? DB.Builds_GetPipelineStageTargetExecution(this.ExecutionId) : null;
            var dbUpgradeDetails = this.ExecutionInfo.ModeCode == "D" ? DB.DatabaseChangeScripts_GetExecution(executionId: this.ExecutionId) : null;
            var manualDetails = this.ExecutionInfo.ModeCode == "M" ? DB.Executions_GetManualExecution(this.ExecutionId) : null;
            var pipelineStageDeploymentExecution = this.ExecutionInfo.ModeCode == "S" ? DB.Executions_GetPipelineStageDeploymentExecution(executionId: this.ExecutionId) : null;
            // For mode S the application id falls back to the deployment row when ExecutionInfo
            // has none, so the pipeline branch and the final fallback can still find an
            // application.
            var applicationId = this.ExecutionInfo.ApplicationId ?? pipelineStageDeploymentExecution?.Application_Id;

            if (pipelineStageDetails != null || pipelineStageDeploymentExecution != null)
            {
                var app = ApplicationCache.GetApplication(applicationId);

                // The build values come from whichever pipeline row is present; for build 5 the
                // text is "Build 5".
                var buildNumber = pipelineStageDetails?.Build_Number ?? pipelineStageDeploymentExecution?.Build_Number;
                var buildName = "Build " + buildNumber;
                var releaseId = pipelineStageDetails?.Release_Id ?? pipelineStageDeploymentExecution?.Release_Id;
                if (releaseId != null)
                {
                    var releaseName = pipelineStageDetails?.Release_Name ?? pipelineStageDeploymentExecution?.Release_Name;
                    // With release "1.2" and build 5 this yields "1.2 (Build 5)".
                    buildName = releaseName + " (" + buildName + ")";
                }

                var stageName = pipelineStageDetails?.PipelineStage_Name ?? pipelineStageDeploymentExecution?.PipelineStage_Name;

                ApplicationNavigationBanner banner;
                if (pipelineStageDetails != null)
                {
                    // Only a target execution with a target index gets a description; a null
                    // description from the pipeline leaves stageName as the stage name.
                    if (pipelineStageDetails is { PipelineStageTarget_Index: not null })
                    {
                        var targetDescription = new BuildModel((int)pipelineStageDetails.Build_Id, null).Pipeline?.TryDescribeTarget(pipelineStageDetails.PipelineStage_Name, pipelineStageDetails.PipelineStageTarget_Index!.Value);
                        if (targetDescription is not null)
                            stageName += $" ({targetDescription})";
                    }

                    // The banner receives the current Title, which CreateChildControls set from
                    // ExecutionInfo.PageTitle, before Title is replaced below.
                    banner = new ApplicationNavigationBanner(
                        pipelineStageDetails.Application_Id.Value,
                        this.Title,
                        pipelineStageDetails
                    );
                }
                else
                {
                    banner = new ApplicationNavigationBanner(
                        pipelineStageDeploymentExecution.Application_Id.Value,
                        this.Title,
                        pipelineStageDeploymentExecution
                    );
                }

                // For application "Web", release "1.2", build 5 and stage "Test" the title becomes
                // "Web 1.2 (Build 5) to Test".
                this.Title = $"{app.Application_Name} {buildName} to {stageName}";

                this.MainContent.Add(banner);
            }
            else if (dbUpgradeDetails != null)
            {
                // The database change script branch labels its banner with the execution number
                // instead of the page title.
                this.MainContent.Add(new ApplicationNavigationBanner(
                    (int)dbUpgradeDetails.Application_Id,
                    "Execution #" + dbUpgradeDetails.Execution_Id.ToString(),
                    dbUpgradeDetails
                ));
            }
            else if (manualDetails != null)
            {
                this.MainContent.Add(new BreadcrumbBanner(manualDetails));
            }
            else if (applicationId != null)
            {
                // Last fallback: any execution with an application id but none of the detail rows
                // above gets a banner labelled with its creation date; without an application id
                // no banner is added.
                this.MainContent.Add(
                    new ApplicationNavigationBanner(
                        applicationId.Value,
                        WUtil.FormatUtcDateTime(this.ExecutionInfo.CreatedOnDate, DateTimeFormat.Short)
                    )
                );
            }
        }

        /// <summary>
        /// Called from the client script through the data URL built in CreateChildControls; because
        /// it is static and validation is forced to run by hand, it checks privileges itself
        /// against the execution's application and environment.
        /// </summary>
        [AjaxMethod]
        [ForceManualTaskValidation]
        private static async Task<object> GetLogEntries(int executionId, int scopeSequence)
        {
            // An unknown execution id throws here, before any privilege check or log query.
            var execDetails = await DB.Executions_GetExecutionAsync(executionId) ?? throw new InvalidOperationException("Invalid execution ID.");
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.ExecutionDetailsPage_View, applicationId: execDetails.Application_Id, environmentId: execDetails.Environment_Id);
            // Debug entries are included only when the user may view debug logs for this
            // execution's application and environment; a lacking privilege narrows the entries
            // instead of failing the call.
            var viewDebugLogs = WebUserContext.CanPerformTask(BuildMasterSecuredTask.ExecutionDetailsPage_ViewDebugLogs, applicationId: execDetails.Application_Id, environmentId: execDetails.Environment_Id);

            var entries = await DB.Executions_GetLogEntriesAsync(executionId: executionId, scopeSequence: scopeSequence, viewDebugLogs: viewDebugLogs);
            // Entries are wrapped in the same ScopedExecutionLogEntryData shape CreateLogTree uses
            // for the entries it renders up front.
            return entries.Select(e => new ScopedExecutionLogEntryData(e));
        }

        protected override void CreateChildControls()
        {
            if (this.ExecutionInfo == null)
                throw new HttpException(404, $"Execution ID #{this.ExecutionId} was not found.");

            // Title must be set before AddBreadcrumb, since the pipeline banners are built with
            // this value.
            this.Title = this.ExecutionInfo.PageTitle;

            this.AddBreadcrumb();

            var contentContainer = this.GetContentContainer();
            this.MainContent.Add(contentContainer);

            if (!this.ExecutionInfo.CanViewDebugLogs)
            {
                contentContainer.Controls.Add(
                    InfoBox.Info(
                        new P("Your account is not authorized to view debug logs in this context, therefore certain groups' log entries may appear empty.")
                    )
                );
            }

            // This check matches the pendingSoon test in GetContentContainer, so a scheduled
            // execution shows "Will start:" there and this notice here.
            if (this.ExecutionInfo.RunStateCode == "P")
            {
                // A pending run whose start date is more than a second in the future is treated
                // as scheduled.
                var diff = this.ExecutionInfo.StartDate.Subtract(DateTime.UtcNow);
                if (diff > TimeSpan.FromSeconds(1))
                {
                    contentContainer.Controls.Add(
                        InfoBox.Info(
                            new P("This execution is scheduled to to occur in the future."),
                            new ActionButtonContainer(
                                new ButtonLink(Ajax.GetUrl(ExecutionInProgressPage.CancelExecution) + "?executionId=" + this.ExecutionId.ToString(), "Cancel Scheduled Execution")
                            )
                            {
                                // The cancel button container is hidden unless ExecutionInfo
                                // allows canceling.
                                Visible = this.ExecutionInfo.CanCancel
                            }
                        )
                    );
                    // Returning here skips the log tree and the status and log buttons below, so a
                    // scheduled execution shows only the details table and this notice.
                    return;
                }
            }

            var logTree = CreateLogTree();
            // CreateLogTree returns null when the execution has no root scope; then no log list
            // and no initialization script are added.
            var logListItems = logTree?.root.children.Select(RenderLogTree).ToArray();
            var firstLogListItem = logListItems?.FirstOrDefault();

            if (logListItems != null)
            {
                // The initialization script is placed in the first top-level list item, passing
                // the execution id and the data URL for GetLogEntries; with an empty list no
                // script is emitted, though the empty Ul is still added.
                firstLogListItem?.Controls.Insert(0, new JavascriptBlock("BmOtterScriptExecutionDetailsPage.Init(" + new { executionId = this.ExecutionId, dataHandler = DynamicHttpHandling.GetJavascriptDataUrl(new Func<int, int, object>(GetLogEntries)) }.ToJson() + ");"));
                contentContainer.Controls.Add(new Ul(logListItems) { Class = "execution-details-list" });
            }

            // The status button shows only to users who may edit execution status; both log
            // buttons build the handler URL at the Debug message level and differ only in the last
            // argument and in opening a new window.
            contentContainer.Controls.Add(
                new ActionButtonContainer(
                    new OpenModalButtonLink(Pages.Applications.Executions.EditExecutionStatusPage.BuildUrl(this.ExecutionId), "Set Execution Status")
                    {
                        Visible = WebUserContext.CanPerformTask(BuildMasterSecuredTask.ExecutionsPage_EditStatus),
                        Color = ButtonColor.Blue,
                        Solid = true
                    },
                    new ButtonLink(SimpleHandlers.ExecutionLogHandler.BuildUrl(this.ExecutionId, MessageLevel.Debug, false), "View Log Text") { Target = "_blank", Color = ButtonColor.Gray },
                    new ButtonLink(SimpleHandlers.ExecutionLogHandler.BuildUrl(this.ExecutionId, MessageLevel.Debug, true), "Download Full Log") { Color = ButtonColor.Gray }
            ));
        }

        private ContentContainer GetContentContainer()
        {
            // Test results are loaded first and used only for the unit test row at the end.
            var tests = DB.BuildTestResults_GetTestResults(executionId: this.ExecutionId);

            var executionDetails = new StyledTable();


            // Rows are added in display order, and each optional row appears only when its value
            // is present.
            if (!string.IsNullOrEmpty(this.ExecutionInfo.EnvironmentName))
                executionDetails.Rows.Add(new StyledTableRow("Environment:", this.ExecutionInfo.EnvironmentName));

            if (!string.IsNullOrEmpty(this.ExecutionInfo.ServerName))
                executionDetails.Rows.Add(new StyledTableRow("Server:", string.IsNullOrEmpty(this.ExecutionInfo.ServerUrl) ? (object)this.ExecutionInfo.ServerName : new A(this.ExecutionInfo.ServerUrl, this.ExecutionInfo.ServerName)));

            if (!string.IsNullOrEmpty(this.ExecutionInfo.PlanName))
            {
                var raftResults = new RaftItemLoadResults();
                // A script name that cannot be parsed, or that parses but does not exist, falls
                // back to the plain plan name.
                var raft = RaftItemId.TryParse(RaftItemType.Script, this.ExecutionInfo.ApplicationId, this.ExecutionInfo.PlanName);
                if (raft is not null)
                    raftResults = Privobex.BuildMaster.Rafts.RaftItems.GetItem(raft);

                if (raftResults.Exists)
                    executionDetails.Rows.Add(new StyledTableRow("Script:", new OtterScriptHyperlink(raftResults)));
                else
                    executionDetails.Rows.Add(new StyledTableRow("Script:", this.ExecutionInfo.PlanName));
            }

            if (this.ExecutionInfo.PipelineName != null)
            {
                // Unlike the script row, the pipeline row is left out entirely when the pipeline
                // name cannot be parsed.
                var raft = RaftItemId.TryParse(RaftItemType.Pipeline, this.ExecutionInfo.ApplicationId, this.ExecutionInfo.PipelineName);
                if (raft is not null)    
                    executionDetails.Rows.Add(new StyledTableRow("Pipeline:", new StyledTableCell(new PipelineHyperlink(raft), new LiteralHtml(" (<i>"), this.ExecutionInfo.PipelineStageName, new LiteralHtml("</i>)"))));
            }

            if (!string.IsNullOrEmpty(this.ExecutionInfo.RepositoryMonitorName))
                executionDetails.Rows.Add(new StyledTableRow("Repository Monitor:", this.ExecutionInfo.RepositoryMonitorName));

            if (!string.IsNullOrEmpty(this.ExecutionInfo.WebhookName))
                executionDetails.Rows.Add(new StyledTableRow("Webhook:", this.ExecutionInfo.WebhookName));

            if (!string.IsNullOrEmpty(this.ExecutionInfo.CreatedByUserName))
                executionDetails.Rows.Add(new StyledTableRow("Created:", WUtil.FormatFriendlyUserActionTime(this.ExecutionInfo.CreatedByUserName, this.ExecutionInfo.CreatedOnDate)));

            // True for a pending run that starts more than one second from now, the same test
            // CreateChildControls uses for scheduled runs.
            var pendingSoon = (this.ExecutionInfo.RunStateCode == "P"
                    && this.ExecutionInfo.StartDate.Subtract(DateTime.UtcNow) > TimeSpan.FromSeconds(1));

            executionDetails.Rows.Add(
                new StyledTableRow(
                    pendingSoon ? "Will start:" : "Start date:",
                    new StyledTableCell(
                        WUtil.FormatUtcDateTime(this.ExecutionInfo.StartDate),
                        new Span("(", FormatTimeSpan((this.ExecutionInfo.EndDate ?? DateTime.UtcNow) - this.ExecutionInfo.StartDate), " elapsed)"){Visible = !this.ExecutionInfo.EndDate.HasValue && !pendingSoon }
                    )
                )
            );

            if (!string.IsNullOrEmpty(this.ExecutionInfo.CanceledByUserName))
                executionDetails.Rows.Add(new StyledTableRow("Canceled:", WUtil.FormatFriendlyUserActionTime(this.ExecutionInfo.CanceledByUserName, this.ExecutionInfo.CanceledOnDate)));

            if (this.ExecutionInfo.EndDate.HasValue)
            {
                // Inside this branch EndDate has a value, so the duration is end minus start and
                // the UtcNow fallback is not reached.
                executionDetails.Rows.Add(new StyledTableRow(
                    "Completed date:",
                    new StyledTableCell(
                        WUtil.FormatUtcDateTime(this.ExecutionInfo.EndDate),
                        " (",
                        FormatTimeSpan((this.ExecutionInfo.EndDate ?? DateTime.UtcNow) - this.ExecutionInfo.StartDate),
                        ")"
                    )
                ));
            }

            if (this.ExecutionInfo.DriftDetected != null)
            {
                executionDetails.Rows.Add(
                    new StyledTableRow(
                        "Drift:",
                        this.ExecutionInfo.DriftDetected.Value ? InfoBlock.Drifted("Drift was detected for this execution") : InfoBlock.Success("No drift was detected during this execution")
                    )
                );
            }

            // status code
            switch (this.ExecutionInfo.RunStateCode)
            {
                // A completed run gets a status row only for status codes S, E and W; any other
                // status, and any run state other than C, P or X, leaves the table without a
                // status row.
                case "C":
                    switch (this.ExecutionInfo.StatusCode)
                    {
                        case "S":
                            executionDetails.Rows.Add(new StyledTableRow("Status:", InfoBlock.Success("Succeeded")));
                            break;
                        case "E":
                            executionDetails.Rows.Add(new StyledTableRow("Status:", InfoBlock.Error("Failed")));
                            break;
                        case "W":
                            executionDetails.Rows.Add(new StyledTableRow("Status:", InfoBlock.Warning("Succeeded with warnings")));
                            break;
                    }
                    break;
                case "P":
                    executionDetails.Rows.Add(new StyledTableRow("Status:", InfoBlock.Pending("Pending")));
                    break;
                case "X":
                    executionDetails.Rows.Add(new StyledTableRow("Status:", InfoBlock.Executing("Executing")));
                    break;
            }

            // Null or empty test results add no row.
            if (tests != null && tests.Count > 0)
            {
                var testsPassedCount = tests.Count(t => t.TestStatus_Code == "P");
                // With 8 of 10 tests passed the link reads "8 passed (out of 10)" and uses the
                // Drifted style; only when every test passed is the Success style used.
                executionDetails.Rows.Add(new StyledTableRow("Unit Test Results:", new InfoBlock(new A(TestResultsPage.BuildUrl(this.ExecutionId), string.Format("{0} passed (out of {1})", testsPassedCount, tests.Count))) { BlockType = tests.Count == testsPassedCount ? InfoBlockType.Success : InfoBlockType.Drifted, Solid = false }));
            }

            return new ContentContainer(
                GetRelatedTabs(),
                new TitledContainer(
                    "Execution Details",
                    executionDetails
                )
            );
        }
        /// <summary>
        /// Builds one list item per scope and calls itself for every child scope, so the nesting of
        /// the HTML follows the nesting of the scope tree.
        /// </summary>
        private static Li RenderLogTree(LogTreeNode node)
        {
            object getEntries()
            {
                // Scopes with no loaded entries render an empty literal, which leaves their
                // template container empty for later loading.
                if (node.data.entries != null)
                {
                    var logLines = node.data.entries.SelectMany(
                        e => new Element[]{
                            new Span(e.text) {
                                Class = e.cssClass,
                                ID = string.Format(
                                    "S{0}.{1}",
                                    e.scopeSeq, // because the same PrivobexCore log-entry content may occur for more than one scope (i.e. for SyncExecutionDetails), it's important to include scopeSeq in the ID
                                    e.seq
                                )
                            },
                            new Element("br")
                        }
                    );
                    // Each entry becomes a span followed by a line break, all kept in one Pre
                    // block.
                    return new Div(new Pre(logLines)) { Class = "log-entry-container" };
                }
                else
                    return new LiteralHtml(string.Empty);
            }

            // Unnamed scopes are titled "Execution Logs"; the heading's duration is the scope's
            // end minus its start.
            var li = new Li
            (
                new H1(
                    new Span(Privobex.AH.CoalesceString(node.data.name, "Execution Logs")){Class = node.data.imgCssClass},
                    new Span(FormatTimeSpan(node.data.end - node.data.start)){Class = "duration " + node.data.imgCssClass}
                ){Class="expandable"},
                new Div(getEntries()) {Class = "template-container"},
                new Div(
                    new Ul(
                        node.children.Select(RenderLogTree)
                    )
                )
            )
            { ID = "S" + node.data.seq.ToString(), Class = node.data.initiallyCollapsed ? "collapsed" : null };
            // The item's ID and this attribute both carry the scope sequence, the same kind of
            // value GetLogEntries takes as scopeSequence.
            li.Attributes.Add("data-scopeseq", node.data.seq.ToString());
            return li;

        }

        /// <summary>
        /// Loads scope rows and a chosen set of log entries, marks the scopes to expand, and groups
        /// everything by parent scope for LogTree.
        /// </summary>
        private LogTree CreateLogTree()
        {
            // Holds the sequences of scopes that must start expanded: the root and every ancestor
            // of a scope at level 20 or higher.
            var forcedExpandedScopes = new HashSet<int>();
            using var db = new DB.Context();
            var logScopes = db.Executions_GetExecutionLogScopes(this.ExecutionId).ToList();
            // The root is the lowest-sequence scope without a parent; without one the execution
            // has no log tree and null is returned.
            var rootScope = logScopes.OrderBy(s => s.Scope_Sequence).FirstOrDefault(s => s.Parent_Scope_Sequence == null);
            if (rootScope == null)
                return null;

            var logEntries = db.Executions_GetLogEntries(this.ExecutionId, rootScope.Scope_Sequence, viewDebugLogs: this.ExecutionInfo.CanViewDebugLogs).ToList();
            if ((rootScope.Scope_Name?.Length ?? 0) == 0 && logEntries.Count == 0)
            {
                // top-level scope has no message and no log-entries; so use the only child scope, if there is only one and it's name is null or empty
                var childScopes = logScopes.Where(s => s.Parent_Scope_Sequence == rootScope.Scope_Sequence).Take(2).ToList();
                var firstChildScope = childScopes.Count == 1 ? childScopes[0] : null;
                if (firstChildScope != null && (firstChildScope.Scope_Name?.Length ?? 0) == 0)
                {
                    // The unnamed child replaces the empty root: its parent link is cleared and
                    // its own entries are loaded in place of the root's.
                    logScopes.Remove(rootScope);
                    firstChildScope.Parent_Scope_Sequence = null;
                    rootScope = firstChildScope;
                    logEntries = db.Executions_GetLogEntries(this.ExecutionId, firstChildScope.Scope_Sequence, viewDebugLogs: this.ExecutionInfo.CanViewDebugLogs).ToList();
                }
            }

            // include warning and error log-entries from all other scopes
            logEntries.AddRange(
                db.Executions_GetLogEntries(this.ExecutionId, level: 20, viewDebugLogs: this.ExecutionInfo.CanViewDebugLogs)
                    .Where(e => e.Scope_Sequence != rootScope.Scope_Sequence)
            );

            // scopes (and it's parent scopes) that have warning or errors should be expanded by default
            forcedExpandedScopes.Add(rootScope.Scope_Sequence);
            // Walks each flagged scope up to the root; scope 5 under 3 under root 1 loads the
            // entries of 3, adds 3 and 1 to the set, then stops at 1's null parent.
            foreach (var scope in logScopes)
            {
                if (scope.HighestLogEntry_Level >= 20)
                {
                    int? currentId = scope.Parent_Scope_Sequence;
                    while (currentId != null)
                    {
                        var parentScope = logScopes.First(s => s.Scope_Sequence == currentId);
                        // Entries of an ancestor load only the first time it is reached, and never
                        // for the root, whose entries are already in the list.
                        if (parentScope.Parent_Scope_Sequence != null && !forcedExpandedScopes.Contains(currentId.Value))
                            logEntries.AddRange(db.Executions_GetLogEntries(this.ExecutionId, scopeSequence: currentId, viewDebugLogs: this.ExecutionInfo.CanViewDebugLogs));
                        forcedExpandedScopes.Add(currentId.Value);
                        currentId = parentScope.Parent_Scope_Sequence;
                    }
                }
            }

            // Groups the rendered entries by scope sequence, so each scope's data gets only its
            // own entries, or an empty group.
            var warningLogsByScope = logEntries.Select(e => new ScopedExecutionLogEntryData(e)).ToLookup(e => e.scopeSeq);

            // Grouping by parent sequence lets LogTree find each scope's children; the promoted
            // root now has a null parent like an original root.
            var logDataByParentScope = logScopes.Select(s => new ScopedExecutionLogData(s, warningLogsByScope[s.Scope_Sequence], forcedExpandedScopes)).ToLookup(s => s.parentSeq);

            return new LogTree(logDataByParentScope);
        }

        private object GetRelatedTabs()
        {
            var relatedExecutions = DB.Executions_GetExecutionAndRelated(executionId: this.ExecutionId);

            // With fewer than two rows there is nothing to switch between, so an empty literal
            // takes the place of the tabs.
            if (relatedExecutions.Count < 2)
                return new LiteralHtml();

            // Ordering by descending on a true/false key puts mode S executions first, then all
            // rows by id; the tab for the current execution is the selected one, and every tab
            // link passes true for noAutoRedirect.
            return new UnderlinedTabs(relatedExecutions.OrderByDescending(r => r.ExecutionMode_Code == "S").ThenBy(r => r.Execution_Id).Select(r => new Tab(bte(r), BuildUrl(r.Execution_Id, true), r.Execution_Id==this.ExecutionId)));
        }

        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(new StylesheetResource("/pages/executions/executiondetailspage.cs.css"));
            this.IncludeClientResource(new JavascriptResource("/pages/executions/executiondetailspage.cs.js"));
            // The dark mode stylesheet is added on top of the base stylesheet.
            if (this.IsDarkModeEnabled) this.IncludeClientResource(new StylesheetResource("/pages/executions/executiondetailspage.cs.darkmode.css"));
        }

        /// <summary>
        /// Produces the related-tab label: mode S shows "Stage: " plus the stage name; otherwise
        /// the zero-based target index is shown plus one, so index 0 with plan "Deploy" gives
        /// "Target: 1. Deploy".
        /// </summary>
        internal static string bte(Executions_Related e)
        {
            if (e.ExecutionMode_Code == "S")
                return "Stage: " + e.PipelineStage_Name;
            else
                return string.Format("Target: {0}. {1}", e.PipelineStageTarget_Index + 1, e.Plan_Name);
        }

    }
}
