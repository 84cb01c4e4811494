/*
 * Renders an application's deployment history as a filterable table of pipeline stage executions.
 * The optional query-string properties give the filter selections, and the same values drive the
 * single database query for the rows. Each row shows the release, build, execution start with its
 * status, promotion status and elapsed time. The build filter is loaded, submitted and shown only
 * when a release number is present, because the build list is fetched per release.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.CoreLayout;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Executions
{
    [ApplicationCanonicalUrl("/executions/history")]
    [SecuredTaskRequired(BuildMasterSecuredTask.BuildsView)]
    [ApplicationNavigationCategory(PrimaryApplicationNavigationCategory.DeploymentPlans)]
    internal sealed class ExecutionHistoryPage : ApplicationSimplePageBase
    {
        /// <summary>
        /// Kept as a string so the "all" option can pass through; it is turned into a row limit
        /// only when the query is built.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string Count { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public string BuildNumber { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public string ReleaseNumber { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public int? EnvironmentId { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public string StageName { get; set; }

        /// <summary>
        /// Holds one of the single-letter codes offered by the status select ("S", "W", "E"), or is
        /// empty for any.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string Status { get; set; }
        /// <summary>
        /// Builds a link to this page with optional release, build and environment filters; the
        /// Deployments tab calls it with only the application id.
        /// </summary>
        public static string BuildUrl(int applicationId, string releaseNumber = null, string buildNumber = null, int? environmentId = null)
        {
            return BuildBaseUrl<ExecutionHistoryPage>(applicationId, Arg("ReleaseNumber", releaseNumber), Arg("BuildNumber", buildNumber), Arg("EnvironmentId", environmentId));
        }

        protected override void CreateChildControls()
        {
            // The null-conditional lets an unknown application still get a title, just "
            // Deployment History" with no name.
            var application = ApplicationCache.GetApplication(this.ApplicationId);
            Title = $"{application?.Application_Name} Deployment History";

            // The header row counts in Rows, which is why the empty-result check later compares
            // against 1; its five columns match the ColumnSpan of 5 on the empty message.
            var builds = new StyledTable(new StyledTableHeaderRow("Rel", "Bld", "Execution", "Deployment", "Execution Time")) { ID = "tblExecutions" };

            var count = new Select(
                new[] { 25, 50, 100, 250, 500, 1000 }.Select(n => new Option(n.ToString())),
                new Option("all", "all")
            );

            // Shows release names but submits release numbers; the "any" option has an empty
            // value, which the IsNullOrEmpty checks treat as no release filter.
            var release = new Select(new Option("any", ""), DB.Releases_GetReleasesSlim(this.ApplicationId, null, null, null).Select(r => new Option(r.Release_Name, r.Release_Number)));

            var build = new Select(new Option("any", ""));
            // Build numbers are fetched for the chosen release only, so without a release the
            // select holds just "any".
            if (!string.IsNullOrEmpty(this.ReleaseNumber))
            {
                build.Items.AddRange(DB.Builds_GetBuilds(this.ApplicationId, this.ReleaseNumber, null, null).Select(b => new Option(b.Build_Number)));
            }

            // Collects stage names from every valid pipeline the application can use, keeps one
            // option per name, and orders names by their index in the first pipeline that has
            // them. Because OrderBy is stable, equal indexes keep first-seen order. For example,
            // pipelines [Integration, Testing, Production] and [Testing, Production] give
            // Integration (0), Testing (1), Production (2).
            var stage = new Select(
                new Option("any", ""),
                from s in PipelineCache.GetPipelinesAccessibleToApplication(this.ApplicationId).Where(p => p.Valid).SelectMany(p => p.Pipeline.Stages.Select((s, i) => (name: s.Name, stageNumber: i)))
                group s by s.name into g
                let f = g.First()
                orderby f.stageNumber
                select new Option(f.name)
            );

            // The values are the same ExecutionStatus codes that GetConflatedExecutionStatus
            // checks.
            var status = new Select(
                new Option("any", ""),
                new Option("normal", "S"),
                new Option("warning", "W"),
                new Option("error", "E")
            );


            // The filter keys must match the query-string property names so that a submitted
            // selection comes back as Count, ReleaseNumber, StageName and Status.
            var filters = new SimpleFilter(builds) { { "Count", count }, { "ReleaseNumber", release }, { "StageName", stage }, { "Status", status } };
            // Registering the build select only when a release is set keeps a stale build number
            // from being submitted without its release.
            if (!string.IsNullOrEmpty(this.ReleaseNumber))
                filters.Add("BuildNumber", build);

            // Count "all" passes a null limit (no cap); otherwise the parsed number is used, so
            // "100" gives 100, and anything ParseInt returns no value for falls back to 25.
            var executions = DB.Builds_GetStageTargetExecutions(this.ApplicationId, this.ReleaseNumber, this.BuildNumber, null, this.StageName, (this.Count == "all") ? (int?)null : (this.Count.ParseInt() ?? 25), this.Status).ToList();

            foreach (var execution in executions)
            {
                // Declared inside the loop so it captures the current execution for this row.
                StyledTableCell getPromotionCell()
                {
                    var s = execution.PromotionStatus_Name;
                    // An empty promotion status produces a plain "N/A" cell instead of a link.
                    if (!string.IsNullOrEmpty(s))
                    {
                        return
                            new StyledTableCell(
                                new InfoBlock(
                                    new SecuredLink
                                    {
                                        NavigateUrl = BuildOverviewPage.BuildUrl(execution),
                                        EnvironmentId = execution.Environment_Id ?? 0,
                                        Tasks = new[] { BuildMasterSecuredTask.ReleasesPromote },
                                        Text = WUtil.FormatUtcDateTime(execution.Promoted_Date, DateTimeFormat.LocalTimeFull)
                                    }
                                )
                                {
                                    // Known promotion status names map to block styles; any other
                                    // name is shown as Other.
                                    BlockType =
                                        s.Switch()
                                        .Case("AwaitingExecution", InfoBlockType.Idle)
                                        .Case("Completed", InfoBlockType.Success)
                                        .Case("Executing", InfoBlockType.Executing)
                                        .Case("Failed", InfoBlockType.Error)
                                        .Default(InfoBlockType.Other)
                                        .End(),
                                    Solid = false
                                }
                            );
                    }

                    return new StyledTableCell("N/A");
                }

                LiteralHtml getExecutionTime()
                {
                    var val = "<i>N/A</i>";
                    // Executions with no end date show an italic N/A, since no duration can be
                    // computed.
                    if (execution.ExecutionEnded_Date.HasValue)
                    {
                        // Worked example: 125.5 s elapsed gives Floor(125.5 / 60) = 2 minutes and
                        // 125.5 % 60 = 5.5, rendered as "2min,&nbsp;5.50s".
                        var timeSpan = (execution.ExecutionEnded_Date.Value - execution.ExecutionStart_Date);
                        var seconds = timeSpan.TotalMilliseconds / 1000F;
                        val =
                            string.Format("{0:0}min,&nbsp;{1:0.00}s", Math.Floor(seconds / 60F),
                                seconds % 60);
                    }

                    return new LiteralHtml(val);
                }
                // The release link is hidden and a "-" is shown when the execution has no release;
                // GetValueOrDefault keeps URL building from throwing in that case.
                builds.Rows.Add(new StyledTableRow(
                    new StyledTableCell(
                        new SecuredLink { Visible = execution.Release_Id.HasValue, NavigateUrl = ReleaseOverviewPage.BuildUrl(execution.Application_Id.Value, execution.Release_Id.GetValueOrDefault()), Tasks = new[] { BuildMasterSecuredTask.BuildsView }, Text = execution.Release_Number },
                        !execution.Release_Id.HasValue ? "-" : ""),
                    new SecuredLink { NavigateUrl = BuildOverviewPage.BuildUrl(execution), Text = execution.Build_Number, Tasks = new[] { BuildMasterSecuredTask.BuildsView } },
                    new StyledTableCell(
                        new InfoBlock(new SecuredLink { NavigateUrl = ExecutionDetailsPage.BuildUrl(execution.Execution_Id), EnvironmentId = execution.Environment_Id ?? 0, Tasks = new[] { BuildMasterSecuredTask.ReleasesPromote }, Text = WUtil.FormatUtcDateTime(execution.ExecutionStart_Date, DateTimeFormat.LocalTimeFull) }) { BlockType = GetConflatedExecutionStatus(execution), Solid = false },
                        " in " + execution.PipelineStage_Name + "::" + execution.Environment_Name,
                        " by " + execution.CreatedBy_User_Name),
                    getPromotionCell(), getExecutionTime()));
            }
            // Only the header row is present, so the single spanning message row is added.
            if (builds.Rows.Count == 1)
                builds.Rows.Add(new StyledTableRow(new StyledTableCell("There are no executions that match the search criteria.") { ColumnSpan = 5 }));

            this.HeadContent.Add(filters);
            // The banner reuses the same select controls registered with the filter; the build
            // section is hidden when no release is chosen.
            this.MainContent.Add(new ApplicationNavigationBanner(this.ApplicationId, Title,
                new BannerSection("Count:", count),
                new BannerSection("Rel:", release),
                new BannerSection("Bld:", build) { Visible = !string.IsNullOrEmpty(this.ReleaseNumber) },
                new BannerSection("Stage:", stage),
                new BannerSection("Status:", status)
            ), new ContentContainer(new UnderlinedTabs(new Tab("Builds", ListBuildsPage.BuildUrl(this.ApplicationId)), new Tab("Triggers", ApplicationAutomaticBuildTriggersPage.BuildUrl(this.ApplicationId)), new Tab("Deployments", BuildUrl(this.ApplicationId), isSelected: true), new Tab("Unit Tests", BuildTestResultsPage.BuildUrl(this.ApplicationId))), builds));
        }

        /// <summary>
        /// The run state takes precedence over the result code. "X" shows as Executing, and "P" or
        /// a null run state shows as Info. Only after that do the status codes E, W and S map to
        /// Error, Warning and Success, and anything else becomes Other.
        /// </summary>
        private InfoBlockType GetConflatedExecutionStatus(PipelineStageTargetExecutions_Extended b)
        {
            if (b.ExecutionRunState_Code == "X")
                return InfoBlockType.Executing;
            if (b.ExecutionRunState_Code == "P")
                return InfoBlockType.Info;
            if (b.ExecutionRunState_Code == null)
                return InfoBlockType.Info;
            if (b.ExecutionStatus_Code == "E")
                return InfoBlockType.Error;
            if (b.ExecutionStatus_Code == "W")
                return InfoBlockType.Warning;
            if (b.ExecutionStatus_Code == "S")
                return InfoBlockType.Success;
            return InfoBlockType.Other;
        }
    }
}
