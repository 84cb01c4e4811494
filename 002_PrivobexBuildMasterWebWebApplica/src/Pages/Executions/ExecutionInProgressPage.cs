/*
 * Serves a page that follows one execution while it runs, along with the Ajax endpoints its client
 * script calls to poll progress and to cancel. The page loads the execution and its related rows
 * once, keyed by the ExecutionId query argument. It builds a banner and title from the execution
 * mode code, then hands an initial snapshot plus polling and cancel URLs to a Knockout container.
 * The initial render and each GetProgress poll both go through GetUpdateData, which loads
 * execution models from a given log sequence and sums up service errors, completion, failures and
 * a redirect target. Privilege rules depend on the mode code, and the static Ajax methods check
 * them themselves.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Applications.ImportExport;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Models;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.GeneralExecutions;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Resources;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Executions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.BuildMaster.Web.WebApplication.Pages.Issues;
using Privobex.BuildMaster.Windows.ServiceApplication.Issues;
using Privobex.Diagnostics;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Executions
{
    /// <summary>
    /// The application and environment ids that the security interfaces ask for are read from the
    /// loaded execution, so they depend on the lookup in Execution.
    /// </summary>
    [CanonicalUrl("/executions/execution-in-progress")]
    internal sealed class ExecutionInProgressPage : BuildMasterSimplePage, ISecuredByApplicationShim, ISecuredByEnvironment, IPrivilegesValidator
    {
        /// <summary>
        /// Lazy makes the database query run at most once per page instance, on first use of
        /// Execution.
        /// </summary>
        private readonly Lazy<IList<Executions_Related>> getExecutions;

        public ExecutionInProgressPage()
            : base()
        {
            // The lambda reads ExecutionId when it is first evaluated, not when the page is
            // constructed, so it uses the value bound from the query string afterwards.
            this.getExecutions = new Lazy<IList<Executions_Related>>(() => DB.Executions_GetExecutionAndRelated(this.ExecutionId));
        }

        [QueryStringArgument]
        public int ExecutionId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string RedirectUrl { get; set; }

        /// <summary>
        /// The query returns the execution together with related ones, so this picks the row whose
        /// id matches, or null when none does; every access re-scans the cached list.
        /// </summary>
        private Executions_Related Execution => this.getExecutions.Value.FirstOrDefault(e => e.Execution_Id == this.ExecutionId);

        int? ISecuredByApplicationShim.ApplicationId => this.Execution.Application_Id;
        int? ISecuredByEnvironment.EnvironmentId => this.Execution.Environment_Id;

        /// <summary>
        /// Both values go into the query string; redirectUrl is optional and is vetted by
        /// IsLocalUrl before use.
        /// </summary>
        public static string BuildUrl(int executionId, string redirectUrl = null)
        {
            return HttpArgumentProvider.BuildUrl<ExecutionInProgressPage>(
                Arg("ExecutionId", executionId),
                Arg("RedirectUrl", redirectUrl)
            );
        }

        protected override void IncludePageClientResources()
        {
            base.IncludePageClientResources();

            this.IncludeClientResources(
                WebResources.Uninclused.jquery_cookie,
                PrivobexLibWebCR.jqui_core,
                PrivobexLibWebCR.AH
            );
        }
        protected override async Task CreateChildControlsAsync()
        {
            var exec = this.Execution;
            // A missing execution becomes a 404 before any property of it is read below.
            if (exec == null)
                throw new HttpException(404, $"Execution ID #{this.ExecutionId} was not found.");

            // Duration makes the time difference absolute, so a start date more than 10 seconds
            // away in either direction triggers the redirect; for example, a start 30 seconds ago
            // gives 30s > 10s and redirects, while one 5 seconds ago stays on this page.
            if (this.Execution.ExecutionRunState_Code == "P" && (this.Execution.Start_Date.Subtract(DateTime.UtcNow)).Duration() > TimeSpan.FromSeconds(10)) 
            {
                //if this task is queued, only show this page for 10 seconds then redirect to the build
                this.Context.Response.RedirectAndCompleteRequest(ExecutionDetailsPage.BuildUrl(this.ExecutionId));
                // Returning here keeps any controls from being built for a request that has
                // already been redirected.
                return;
            }

            // Executions tied to an application get that application's banner, stamped with the
            // creation time; all others get a breadcrumb under the administration pages.
            if (this.Execution.Application_Id != null)
            {
                this.MainContent.Add(
                    new ApplicationNavigationBanner(
                        this.Execution.Application_Id.Value,
                        WUtil.FormatUtcDateTime((DateTime?)exec.CreatedOn_Date, DateTimeFormat.ShortDateShortTime),
                        exec
                    )
                );
            }
            else
            {
                this.MainContent.Add(
                    new BreadcrumbBanner
                    {
                        { "Administration", AdministrationOverviewPage.BuildUrl() },
                        { "Executions", ExecutionsOverviewPage.BuildUrl() },
                        this.Title
                    }
                );
            }
            string title;
            // Modes "S" and "B" are titled by build, prefixed by the release name when there is a
            // release; for example, release "1.2" and build 5 give "1.2 (Build 5)", so the page
            // title becomes "App 1.2 (Build 5) to Test".
            if (exec.ExecutionMode_Code == "S" || exec.ExecutionMode_Code == "B")
            {
                title = $"Build {exec.Build_Number}";
                if (exec.Release_Id != null)
                    title = $"{exec.Release_Name} ({title})";

                var stage = exec.PipelineStage_Name;

                // Mode "B" needs Build_Id and PipelineStageTarget_Index to have values, since
                // .Value throws InvalidOperationException otherwise; the target description is
                // appended only when the pipeline exists and returns one.
                if (exec.ExecutionMode_Code == "B")
                {
                    var pipeline = new BuildModel(exec.Build_Id.Value).Pipeline;
                    var targetDesc = pipeline?.TryDescribeTarget(exec.PipelineStage_Name, exec.PipelineStageTarget_Index.Value);
                    if (targetDesc != null)
                        stage += $" ({targetDesc})";
                }

                this.Title = $"{exec.Application_Name} {title} to {stage}";
            }
            else if (exec.ExecutionMode_Code == "D")
            {
                this.Title = $"Change Script Execution Status for {exec.Application_Name}";
            }
            else
            {
                // Any other mode code falls back to a generic title that shows the id.
                this.Title = "Execution #" + this.ExecutionId;
            }

            this.MainContent.Add
            (
                new ContentContainer(
                    new InfoBox(
                        InfoBoxType.Warning,
                        new Div(
                            "No executions can occur when the BuildMaster service is not running. Visit the ",
                            WebUserContext.CanPerformTask(BuildMasterSecuredTask.Administration_ManageConfiguration) ? (ISimpleElement)new A(AdministrationOverviewPage.BuildUrl(), "administration section") : new Span("administration section"),
                            " to start the service.",
                            new P("Refresh this page to hide this message once the service is started.")
                        )
                    )
                    {
                        // The warning shows only when the service reports Stopped and the
                        // configuration does not say to ignore it; the link inside is live only
                        // for users who can manage configuration.
                        Visible = !BuildMasterConfig.Web.IgnoreServiceWarning && BuildMasterServiceMessenger.GetStatus() == ExtendedServiceStatus.Stopped
                    },
                    new KnockoutContainer(this)
                    {
                        EntryPoint = "ExecutionInProgressPage.Init",
                        InputArguments = await this.GetKnockoutContainerInput(),
                        AdditionalDependencies =
                        {
                            PrivobexLibWebCR.knockout_modal
                        }
                    }
                )
            );
        }

        /// <summary>
        /// Picks the redirect target in priority order: a local RedirectUrl from the query string,
        /// then the mode-based target from BuildRedirectUrl, then, for modes B, S and T, the build
        /// overview.
        /// </summary>
        private async Task<PageInputData> GetKnockoutContainerInput()
        {
            var exec = this.Execution;
            string redirectUrl = null;
            // IsNullOrEmpty is checked first because IsLocalUrl indexes url[0] and needs a
            // non-empty string.
            if (!string.IsNullOrEmpty(this.RedirectUrl) && IsLocalUrl(this.RedirectUrl))
            {
                redirectUrl = this.RedirectUrl;
            }

            if (redirectUrl == null)
                redirectUrl = BuildRedirectUrl(exec);

            if (exec.ExecutionMode_Code == "B" || exec.ExecutionMode_Code == "S" ||
                exec.ExecutionMode_Code == "T")
            {
                redirectUrl = redirectUrl ?? BuildOverviewPage.BuildUrl(exec);
            }

            // Passes checkPriv false, so no privilege check runs inside GetUpdateData for this
            // initial snapshot.
            var updateData = await GetUpdateData(exec.Execution_Id, 0, true, false).ConfigureAwait(false);

            // UpdateUrl points the client at GetProgress, and CancelUrl carries the executionId
            // query value that CancelExecution parses; RedirectUrl here is the value computed
            // above, not the one GetUpdateData derives.
            return new PageInputData
            {
                InitialExecutionId = this.ExecutionId,
                UpdateUrl = Ajax.GetUrl((Func<int, int, bool, object>)GetProgress),
                RedirectUrl = redirectUrl,
                CanShowDebug = CanShowDebug(exec),
                CanCancel = CanCancel(exec),
                CancelUrl = Ajax.GetUrl(CancelExecution) + "?executionId=" + exec.Execution_Id,
                Executions = updateData.Executions,
                ExecutionsEnded = updateData.ExecutionsEnded,
                ServiceError = updateData.ServiceError
            };
        }

        /// <summary>
        /// Accepts only root-relative paths: "/builds/1" passes, while "//host/x" and "/\host" are
        /// rejected because browsers can read them as pointing to another host. Control characters
        /// are also refused, and what is left must parse as a relative URI.
        /// </summary>
        private static bool IsLocalUrl(string url)
        {
            if (url[0] != '/' || url.Any(char.IsControl))
                return false;
            if (url.Length > 1 && (url[1] == '/' || url[1] == '\\'))
                return false;
            return Uri.IsWellFormedUriString(url, UriKind.Relative) || Uri.TryCreate(url, UriKind.Relative, out _);
        }

        [AjaxMethod]
        [WriteExceptionsAsText]
        private static async Task<object> GetProgress(int executionId, int nextLogSequence, bool showDebug)
        {
            // A request for debug output is honored only if the user may see detailed logs for
            // this execution; if the id is not found, CanShowDebug gets null and checks with no
            // application or environment.
            if (showDebug)
                showDebug = CanShowDebug(DB.Executions_GetExecutionAndRelated(executionId).FirstOrDefault(e => e.Execution_Id == executionId));

            // checkPriv is true, so every poll repeats the mode-based privilege check.
            return await GetUpdateData(executionId, nextLogSequence, showDebug, true);
        }
        /// <summary>
        /// Cancels the execution.
        /// </summary>
        [AjaxMethod]
        internal static async Task CancelExecution(HttpContext context)
        {
            // int.Parse throws when executionId is missing or not numeric.
            int executionId = int.Parse(context.Request.QueryString["executionId"]);
            using (var db = new DB.Context())
            {
                // The lookup, the privilege check and the cancel share one transaction, and it is
                // committed only after the cancel call completes.
                db.BeginTransaction();

                var execList = await db.Executions_GetExecutionAndRelatedAsync(executionId);
                var exec = execList.FirstOrDefault(e => e.Execution_Id == executionId);

                // A missing or already canceled execution ends the request with no redirect and no
                // commit.
                if (exec == null || exec.CanceledOn_Date != null)
                    return;

                // Uses the same split as CanCancel, so the server enforces what the cancel
                // button's visibility suggests.
                if (exec.ExecutionMode_Code == "B" || exec.ExecutionMode_Code == "S" ||
                    exec.ExecutionMode_Code == "T")
                {
                    WebUserContext.ValidatePrivileges(
                        BuildMasterSecuredTask.Builds_CancelBuilds,
                        applicationId: exec.Application_Id,
                        environmentId: exec.Environment_Id
                    );
                }
                else
                {
                    WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Administration_ManageConfiguration);
                }

                await db.Executions_CancelExecutionAsync(executionId);
                db.CommitTransaction();

                // After a cancel, modes B and S go to the build overview; every other mode, T
                // included, reloads this page.
                if (exec.ExecutionMode_Code == "B" || exec.ExecutionMode_Code == "S")
                    context.Response.Redirect(BuildOverviewPage.BuildUrl(exec));
                else
                    context.Response.Redirect(BuildUrl(executionId));
            }
        }

        /// <summary>
        /// A null execution passes null ids, so the check is made without application or
        /// environment scope.
        /// </summary>
        private static bool CanShowDebug(Executions_Related exec) => WebUserContext.CanPerformTask(BuildMasterSecuredTask.Executions_ShowDetailedLogs, applicationId: exec?.Application_Id, environmentId: exec?.Environment_Id);

        private static bool CanCancel(Executions_Related exec)
        {
            if (exec.ExecutionMode_Code == "B" || exec.ExecutionMode_Code == "S" ||
                exec.ExecutionMode_Code == "T")
            {
                return WebUserContext.CanPerformTask(
                    BuildMasterSecuredTask.Builds_CancelBuilds,
                    applicationId: exec.Application_Id,
                    environmentId: exec.Environment_Id
                );
            }
            else
            {
                return WebUserContext.CanPerformTask(BuildMasterSecuredTask.Administration_ManageConfiguration);
            }
        }

        /// <summary>
        /// Redirect to the relevant view when an execution is finished.
        /// </summary>
        /// <param name="exec"></param>
        /// <returns></returns>
        private static string BuildRedirectUrl(Executions_Related exec)
        {
            // Modes B and S always go to the build overview; mode M decodes its stored
            // configuration to choose a target; anything else yields null.
            if (exec.ExecutionMode_Code == "B" || exec.ExecutionMode_Code == "S")
                return BuildOverviewPage.BuildUrl(exec);

            if (exec.ExecutionMode_Code == "M")
            {
                var options = Persistence.DeserializeFromPersistedObjectXml<GeneralExecution>(exec.ManualExecution_Configuration, true);

                // An issue-source run goes to that application's issues, filtered by release
                // number when a release id is set and the release is found.
                if (options is IssueSourceExecution i && i.ApplicationId != null)
                {
                    string releaseNumber = null;
                    if (i.ReleaseId != null)
                        releaseNumber = DB.Releases_GetReleaseById(i.ReleaseId.Value)?.Release_Number;

                    return IssuesOverviewPage.BuildUrl(i.ApplicationId.Value, releaseNumber);
                }
                else if (options is ImportApplicationExecution import && !String.IsNullOrWhiteSpace(import.ApplicationName))
                {
                    // An import run goes to the imported application only if the cache finds it by
                    // name; otherwise this falls through to null.
                    var app = ApplicationCache.GetApplication(import.ApplicationName);
                    if (app != null)
                        return ApplicationOverviewPage.BuildUrl(app.Application_Id);
                }
            }

            return null;
        }

        /// <summary>
        /// Loads the models starting from nextLogSequence and requires the requested id to be among
        /// them, since First throws otherwise.
        /// </summary>
        private static async Task<PageUpdateData> GetUpdateData(int executionId, int nextLogSequence, bool showDebug, bool checkPriv)
        {
            var executions = await ExecutionModel.GetModelsAsync(executionId, nextLogSequence, showDebug);
            var execution = executions.First(e => e.Id == executionId);

            if (checkPriv)
                ValidatePrivileges(execution.Execution);

            // RedirectUrl is the first non-null target across all returned executions;
            // ExecutionsEnded needs every run state to be "C", so states C and R give false, while
            // a single status "E" marks the set as failed.
            var updateData = new PageUpdateData
            {
                Executions = executions,
                ServiceError = executions.Any(m => m.ServiceError),
                RedirectUrl = executions.Select(m => BuildRedirectUrl(m.Execution)).FirstOrDefault(u => u != null),
                ExecutionsEnded = executions.All(m => m.RunState == "C"),
                AnyExecutionsFailed = executions.Any(m => m.Status == "E")
            };

            return updateData;
        }

        /// <summary>
        /// The page-level check reuses the static rules against the execution loaded for this
        /// request.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges() => ValidatePrivileges(this.Execution);
        /// <summary>
        /// A null execution passes without any check; each mode below requires its own task, and
        /// only the cases not handled end at the global view-details check.
        /// </summary>
        private static void ValidatePrivileges(Executions_Related execution)
        {
            if (execution == null)
                return;

            if (execution.ExecutionMode_Code == "B" || execution.ExecutionMode_Code == "T" ||
                execution.ExecutionMode_Code == "S")
            {
                WebUserContext.ValidatePrivileges(
                    BuildMasterSecuredTask.Executions_ViewExecutionDetails,
                    applicationId: execution.Application_Id,
                    environmentId: execution.Environment_Id
                );
            }
            else if (execution.ExecutionMode_Code == "D")
            {
                WebUserContext.ValidatePrivileges(
                    BuildMasterSecuredTask.Deployments_ChangeScriptExecutionStatus,
                    applicationId: execution.Application_Id,
                    environmentId: execution.Environment_Id
                );
            }
            else if (execution.ExecutionMode_Code == "M" && !String.IsNullOrEmpty(execution.ManualExecution_Configuration))
            {
                var options = Persistence.DeserializeFromPersistedObjectXml<GeneralExecution>(execution.ManualExecution_Configuration, true);
                var general = options as IApplicationGeneralExecution;

                if (general != null || options is ExportApplicationExecution || options is ImportApplicationExecution)
                {
                    WebUserContext.ValidatePrivileges(
                        BuildMasterSecuredTask.Applications_RunOrCancelAdHocJobs,
                        applicationId: (general?.ApplicationId)
                    );

                    // The return skips the global check below; other manual execution types, and
                    // mode M with empty configuration, reach it.
                    return; // otherwise go on to the general global privilege check
                }
            }
            else
            {
                // fall through to the general global privilege check
            }

            // Modes B, T, S and D were fully checked above, so they stop here and skip the global
            // requirement.
            if (execution.ExecutionMode_Code == "B" || execution.ExecutionMode_Code == "T" ||
                execution.ExecutionMode_Code == "S" || execution.ExecutionMode_Code == "D")
                return;

            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Executions_ViewExecutionDetails);
        }

        /// <summary>
        /// Loads the page's own stylesheet and script, plus a dark-mode stylesheet only when dark
        /// mode is enabled.
        /// </summary>
        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(
                new StylesheetResource("/pages/executions/executioninprogresspage.cs.css")
            );
            this.IncludeClientResource(
                new JavascriptResource("/pages/executions/executioninprogresspage.cs.js")
            );

            if (this.IsDarkModeEnabled)
            {
                this.IncludeClientResource(
                    new StylesheetResource("/pages/executions/executioninprogresspage.cs.darkmode.css")
                );
            }
        }

        /// <summary>
        /// Summary state sent back on every poll, and also the base shape of the initial input the
        /// Knockout container receives.
        /// </summary>
        private class PageUpdateData
        {
            public IEnumerable<ExecutionModel> Executions { get; set; }
            public string RedirectUrl { get; set; }
            public bool ServiceError { get; set; }
            public bool ExecutionsEnded { get; set; }
            public bool AnyExecutionsFailed { get; set; }
        }

        /// <summary>
        /// Adds the fields the client needs only at startup: which execution to follow, where to
        /// poll and cancel, and which actions to offer.
        /// </summary>
        private sealed class PageInputData : PageUpdateData
        {
            public int InitialExecutionId { get; set; }
            public string UpdateUrl { get; set; }
            public bool CanShowDebug { get; set; }
            public bool CanCancel { get; set; }
            public string CancelUrl { get; set; }
        }
    }
}
