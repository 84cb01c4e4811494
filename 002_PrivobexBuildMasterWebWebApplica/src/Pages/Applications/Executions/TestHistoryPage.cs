/*
 * Renders the past results of one named test, narrowed by row count, application, group and
 * status. CreateChildControls loads the execution named in the query string, which supplies only
 * the banner links. It builds four dropdowns and passes the bound query values to GetHistoryTable,
 * which fetches the history rows and drops those the user may not view. The same dropdown
 * instances go into both the head SimpleFilter and the banner sections, and the filter wraps the
 * table they act on.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Executions
{
    [ApplicationCanonicalUrl("/executions/test-history")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ViewDeploymentHistory)]
    internal sealed class TestHistoryPage : ApplicationSimplePageBase
    {
        /// <summary>
        /// Encodes only the test name, group and execution id, so a link made here opens with Count
        /// unset and the row limit comes from GetHistoryTable's fallback.
        /// </summary>
        public static string BuildUrl(int applicationId, string testName, int executionId, string groupName = null)
        {
            return BuildBaseUrl<TestHistoryPage>(applicationId, Arg("TestName", testName), Arg("GroupName", groupName), Arg("ExecutionId", executionId));
        }

        [QueryStringArgument]
        public string TestName { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public string GroupName { get; set; }

        [QueryStringArgument]
        public int ExecutionId { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public string StatusCode { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public string Count { get; set; }

        /// <summary>
        /// Allows for seeing the test history of all applications
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? ApplicationIdFilter { get; set; }

        protected override void CreateChildControls()
        {
            this.Title = this.TestName + " Test History";

            // The execution is used only for the release, build and date links in the banner,
            // never for the history query itself.
            var exec = DB.Builds_GetPipelineStageTargetExecution(ExecutionId);

            // These are the row-limit choices; the literal "all" is the one value GetHistoryTable
            // turns into a null count.
            var countSelect = new Select(
                from n in new[] { 25, 50, 100, 250, 500, 1000 }
                select new Option(n.ToString()),
                new Option("all", "all")
            );
            // Only applications the user may view deployment history for are offered, and the
            // empty value means no application filter.
            var applicationSelect = new Select(
                new Option("any", ""),
                from a in ApplicationCache.GetApplications()
                where WebUserContext.CanPerformTask(BuildMasterSecuredTask.ViewDeploymentHistory, applicationId: a.Application_Id)
                select new Option(a.Application_Name, a.Application_Id.ToString())
            );
            var statusSelect = new Select(
                new Option("any", ""),
                from c in TestStatusCodes.GetValues()
                select new Option(TestStatusCodes.GetName(c).ToLower(), c)
            );
            // Group options are not narrowed by application or by test name.
            var groupNameSelect = new Select(
                new Option("any", ""),
                from g in DB.BuildTestResults_GetAllGroups()
                select new Option(g.Group_Name)
            );

            // Uses the values already bound from the query string, so the table reflects the
            // filter state of the current request.
            var table = GetHistoryTable(this.TestName, this.GroupName, this.ApplicationIdFilter, this.StatusCode, this.Count);

            // The keys are spelled the same as the query-string properties above, and the select
            // objects are shared with the banner below.
            var filter = new SimpleFilter(
                table
            )
            .Add("Count", countSelect).Add("ApplicationIdFilter", applicationSelect)
            .Add("GroupName", groupNameSelect).Add("StatusCode", statusSelect);

            this.HeadContent.Add(filter);

            // The release link's URL is passed as a delegate together with the condition
            // exec.Release_Id != null, so the .Value reads are not performed while the arguments
            // are built. The unit-test link returns to this execution's results for the current
            // group.
            this.MainContent.Add(
                new ApplicationNavigationBanner(
                    this.ApplicationId,
                    this.Title,
                    new BannerSection("Count:", countSelect),
                    new BannerSection("Application:", applicationSelect),
                    new BannerSection("Group:", groupNameSelect),
                    new BannerSection("Status:", statusSelect)
                )
                .Add("Release " + exec.Release_Name, () => ReleaseOverviewPage.BuildUrl(exec.Application_Id.Value, exec.Release_Id.Value), exec.Release_Id != null)
                .Add("Build " + exec.Build_Number, BuildOverviewPage.BuildUrl(exec))
                .Add(WUtil.FormatUtcDateTime(exec.CreatedOn_Date, DateTimeFormat.Short), ExecutionDetailsPage.BuildUrl(exec.Execution_Id))
                .Add("Unit Test Results", TestResultsPage.BuildUrl(ExecutionId, this.GroupName)),
                new ContentContainer(
                    table
                )
            );
        }

        /// <summary>
        /// Builds a four-column table from the history rows. Count "all" passes null; otherwise the
        /// parsed number is used, with 25 when AH.ParseInt yields null. For example, "100" gives
        /// 100.
        /// </summary>
        private static StyledTable GetHistoryTable(string testName, string groupName, int? applicationId, string statusCode, string count)
        {
            // The permission check runs in memory on whatever the query returned, after the count
            // was passed to it, so fewer rows than the chosen count may appear.
            var tests = DB.BuildTestResults_GetTestHistory(testName, groupName, applicationId, statusCode, count == "all" ? (int?)null : (AH.ParseInt(count) ?? 25))
                .Where(t => WebUserContext.CanPerformTask(BuildMasterSecuredTask.ViewDeploymentHistory, applicationId: t.Application_Id))
                .ToList();

            var table = new StyledTable(
                new StyledTableHeaderRow("Application", "Test Group", "Date", "Result")
            )
            {
                ID = "tblHistory"
            };

            foreach (var t in tests)
            {
                // A null group shows as blank, and the date links to that row's execution results
                // across all groups. Status code "P" in any case shows as OK, "F" as an error, and
                // any other code as information.
                table.Rows.Add(
                    new StyledTableRow(
                        t.Application_Name,
                        t.Group_Name ?? string.Empty,
                        new A(WUtil.FormatUtcDateTime(t.TestStarted_Date, DateTimeFormat.Short)) { Href = TestResultsPage.BuildUrl(t.Execution_Id) },
                        new StyledTableCell(
                            new InfoBlock(TestStatusCodes.GetName(t.TestStatus_Code))
                            {
                                BlockType = AH.Switch<string, InfoBlockType>(t.TestStatus_Code, StringComparer.OrdinalIgnoreCase)
                                    .Case("P", InfoBlockType.OK)
                                    .Case("F", InfoBlockType.Error)
                                    .Default(InfoBlockType.Information)
                                    .End(),
                                Solid = false
                            }
                        )
                    )
                );
            }

            // An empty list, including one emptied by the permission filter, gets a single message
            // row spanning the four header columns.
            if (tests.Count == 0)
            {
                table.Rows.Add(
                    new StyledTableRow(
                        new StyledTableCell("No tests match the selected filter criteria.") { ColumnSpan = 4 }
                    )
                );
            }

            return table;
        }
    }
}
