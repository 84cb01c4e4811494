/*
 * Shows the unit-test results of one pipeline execution, first summarised and then split into one
 * table per test group. A Lazy field loads the execution on first use, so the security members
 * ApplicationId and EnvironmentId and the page build share one database read. CreateChildControls
 * fetches results for the execution and optional group, and builds a details table holding the
 * nested TestResults summary. It then groups rows by group name and narrows groups and individual
 * tests by the GroupName and Status query values. Status and group dropdowns feed both a
 * SimpleFilter and the navigation banner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Executions
{
    [CanonicalUrl("/executions/test-results")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ViewDeploymentHistory)]
    internal sealed class TestResultsPage : BuildMasterSimplePage, ISecuredByApplicationShim, ISecuredByEnvironment
    {
        /// <summary>
        /// The factory reads ExecutionId when first evaluated, so that property must be bound
        /// before ApplicationId, EnvironmentId or the page build touches .Value.
        /// </summary>
        private readonly Lazy<PipelineStageTargetExecutions_Extended> buildExecution;

        public TestResultsPage()
        {
            this.buildExecution = new Lazy<PipelineStageTargetExecutions_Extended>(() => DB.Builds_GetPipelineStageTargetExecution(this.ExecutionId));
        }

        [QueryStringArgument]
        public int ExecutionId
        {
            get;
            set;
        }
        [QueryStringArgument(IsOptional = true)]
        public string GroupName
        {
            get;
            set;
        }
        [QueryStringArgument(IsOptional = true)]
        public string Status
        {
            get;
            set;
        }

        public int? ApplicationId => this.buildExecution.Value.Application_Id;

        int? ISecuredByEnvironment.EnvironmentId => this.buildExecution.Value.Environment_Id;

        /// <summary>
        /// Puts ExecutionId and GroupName in the URL; Status is not carried, so the page opens
        /// showing every status.
        /// </summary>
        public static string BuildUrl(int executionId, string groupName = null, int? originalPlanId = null, int? originalActionSequence = null)
        {
            return HttpArgumentProvider.BuildUrl<TestResultsPage>(
                Arg("ExecutionId", executionId),
                Arg("GroupName", groupName)
            );
        }

        protected override void CreateChildControls()
        {
            // This first .Value access loads the execution unless the security members already did
            // so.
            var exec = this.buildExecution.Value;

            this.Title = exec.Application_Name + " " + exec.Release_Name + " Build " + exec.Build_Number + " Test Results";

            // GroupName may be null here. These rows feed the summary, the timing rows and the
            // per-group tables below.
            var results = DB.BuildTestResults_GetTestResults(this.ExecutionId, this.GroupName);

            // The start and end rows check Any() first because Min and Max throw on an empty
            // sequence. Otherwise they show the earliest TestStarted_Date and the latest
            // TestEnded_Date, e.g. tests running 10:00–10:02 and 10:01–10:05 give 10:00 and 10:05.
            var details = new StyledTable(
                new StyledTableRow(
                    new B("Environment"),
                    AH.CoalesceString(exec.Environment_Name, "N/A")
                ),
                new StyledTableRow(
                    new B("Test Group"),
                    AH.CoalesceString(this.GroupName, "All Groups")
                ),
                new StyledTableRow(
                    new B("Test Results"),
                    new StyledTableCell(new TestResults(results))
                ),
                new StyledTableRow(
                    new B("Tests Started"),
                    results.Any() ? WUtil.FormatUtcDateTime(results.Min(t => t.TestStarted_Date), DateTimeFormat.Default) : "N/A"
                ),
                new StyledTableRow(
                    new B("Tests Completed"),
                    results.Any() ? WUtil.FormatUtcDateTime(results.Max(t => t.TestEnded_Date), DateTimeFormat.Default) : "N/A"
                )
            );

            var mainContainer = new Div { ID = "ctlTestResults" };
            // Null group names fold into the empty-string key, so they form one group that sorts
            // first. AllPassed covers every test in the group, regardless of the Status filter
            // applied later. The query is deferred and runs again each time it is enumerated.
            var groupedResults =
                from g in
                    (from t in results
                     group t by t.Group_Name ?? string.Empty into t
                     orderby t.Key
                     select t)
                select new
                {
                    GroupName = g.Key,
                    Tests = g.AsEnumerable(),
                    AllPassed = g.All(r => r.TestStatus_Code == TestStatusCodes.Passed)
                };

            var statusSelect = new Select(
                new Option("any", ""),
                from c in TestStatusCodes.GetValues()
                select new Option(TestStatusCodes.GetName(c).ToLower(), c)
            );
            // The query captures groupedResults as it stands now, so the Where assigned below does
            // not change these options. Ungrouped tests show as "(ungrouped)" with the empty
            // string as the value.
            var groupSelect = new Select(
                new Option("any", ""),
                from g in groupedResults
                select new Option(AH.CoalesceString(g.GroupName, "(ungrouped)"), g.GroupName)
            );
            // String.Equals is ordinal and case-sensitive, so a GroupName differing only in case
            // matches no group.
            if (GroupName != null)
                groupedResults = groupedResults.Where(result => result.GroupName.Equals(GroupName));
            foreach (var r in groupedResults)
            {
                // Each group gets its own table. The heading icon is OK only when every test in
                // the group passed.
                var groupTable = new StyledTable();
                mainContainer.Controls.Add(
                    new TitledContainer(
                        new TitledContainerHeading(
                            r.GroupName,
                            new InfoBlock(" ")
                            {
                                BlockType = r.AllPassed ? InfoBlockType.OK : InfoBlockType.Error,
                                Solid = false,
                                Style = "background-size: 16px;padding: 10px 14px;"
                            }
                        ),
                        groupTable
                    )
                );

                foreach (var test in r.Tests)
                {
                    // A null Status shows every test; otherwise the code must match exactly. Tests
                    // hidden here still count toward the heading's AllPassed.
                    if (this.Status == null || test.TestStatus_Code.Equals(this.Status))
                    {
                        // A row has three cells. The first is the sequence and name with an icon
                        // (Passed OK, Failed error, anything else information). The second is the
                        // start and duration, and the third holds the log popup and the history
                        // link for the same test name and group.
                        groupTable.Rows.Add(
                            new StyledTableRow(
                                // Show test name and status
                                new InfoBlock(test.Test_Sequence + ": " + test.Test_Name)
                                {
                                    Solid = false,
                                    BlockType = test.TestStatus_Code == TestStatusCodes.Passed
                                        ? InfoBlockType.OK
                                        : test.TestStatus_Code == TestStatusCodes.Failed
                                            ? InfoBlockType.Error
                                            : InfoBlockType.Information
                                },
                                // Show test time and duration
                                GetFormattedTime(test.TestStarted_Date.ToLocalTime(), TimeSpan.FromMilliseconds(test.TestDuration_Milliseconds)),

                                new ActionButtonContainer(
                                    new PopupHyperlink
                                    {
                                        InnerText = "log",
                                        Href = ViewTestLogPage.BuildUrl(test.Execution_Id, test.Group_Name, test.Test_Sequence)
                                    },
                                    " | ",
                                    new A("history") { Href = TestHistoryPage.BuildUrl(this.ApplicationId.Value, test.Test_Name, this.ExecutionId, test.Group_Name) }
                                )
                            )
                        );
                    }
                }

                // When exactly one row is present after the loop, a message cell spanning the
                // three row columns is appended.
                if (groupTable.Rows.Count == 1)
                {
                    groupTable.Rows.Add(
                        new StyledTableRow(
                            new StyledTableCell("No unit tests to display.") { ColumnSpan = 3 }
                        )
                    );
                }
            }

            // The keys match the Status and GroupName query properties. The filter wraps the
            // per-group tables only, not the details table.
            var filter = new SimpleFilter(mainContainer)
                .Add("Status", statusSelect)
                .Add("GroupName", groupSelect)
            ;

            this.HeadContent.Add(filter);

            this.MainContent.Add(
                new ApplicationNavigationBanner(this.ApplicationId.Value, "Unit Test Results", exec,
                    new BannerSection("Group:", groupSelect),
                    new BannerSection("Test status:", statusSelect)
                ),
                new ContentContainer(
                    new TitledContainer("Unit Test Details", details),
                    mainContainer
                )
            );
        }

        /// <summary>
        /// Splits the duration into whole minutes and the remaining seconds. For example, 125,500
        /// ms gives 125.5 s, Floor(125.5 / 60) = 2 and 125.5 % 60 = 5.5, printed as "2min 5.50s".
        /// </summary>
        private static string GetFormattedTime(DateTime start, TimeSpan duration)
        {
            var totalSeconds = duration.TotalMilliseconds / 1000;
            var minutes = Math.Floor(totalSeconds / 60);
            var seconds = totalSeconds % 60;

            return string.Format("{0:0}min {1:0.00}s", minutes, seconds);
        }

        /// <summary>
        /// Renders the pass/fail summary line, or an empty div when the list is empty, which also
        /// keeps the percentage from dividing by zero.
        /// </summary>
        private sealed class TestResults : Div
        {
            public TestResults(IList<BuildTestResults_Extended> testResults)
            {
                if (testResults.Count > 0)
                {
                    // Codes other than Passed or Failed count toward the total but toward neither
                    // tally. For example, 6 passed, 1 failed and 1 other gives "1 failed | 6
                    // passed | 8 total | 75% passing".
                    int passed = testResults.Count(t => t.TestStatus_Code == TestStatusCodes.Passed);
                    int failed = testResults.Count(t => t.TestStatus_Code == TestStatusCodes.Failed);
                    bool anyFailed = failed > 0;

                    // Decimal division keeps the fraction, where integer 7 / 8 would be 0. Seven
                    // of eight gives 87.5, printed as 87.5 by the 0.## format.
                    decimal percPassed = 100 * ((decimal)passed / (decimal)testResults.Count);

                    this.Controls.Add(
                        new InfoBlock(new Span(string.Format(" {0} failed | {1} passed | {2} total | {3:0.##}% passing", failed, passed, testResults.Count, percPassed)))
                        {
                            // The block shows an error when any test failed; otherwise it shows
                            // OK, even if no test passed.
                            BlockType = anyFailed ? InfoBlockType.Error : InfoBlockType.OK,
                            Solid = false
                        }
                    );
                }
            }
        }
    }
}
