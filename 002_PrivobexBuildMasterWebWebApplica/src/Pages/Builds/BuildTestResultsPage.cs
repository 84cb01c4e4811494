/*
 * Shows the unit test results for one application's builds, filtered by release, test group and
 * row count taken from the query string. When the page renders, it loads the filtered results, all
 * test groups and the application's releases. It then builds a table with a pass/fail/inconclusive
 * bar on each row. The same three select controls go to a filter in the head content and to the
 * navigation banner. BuildUrl builds links back to this page with those three arguments.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Executions;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Builds
{
    [PageTitle("Unit Tests")]
    [ApplicationCanonicalUrl("/builds/unit-tests")]
    [SecuredTaskRequired(BuildMasterSecuredTask.BuildView)]
    internal sealed class BuildTestResultsPage : ApplicationSimplePageBase
    {
        /// <summary>
        /// An empty value counts as no filter, because it is turned into null before the query.
        /// This is how the "any" options clear the filter.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string ReleaseNumber { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string GroupName { get; set; }
        /// <summary>
        /// This is a string rather than a number so that it can also carry "all".
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string Count { get; set; }

        /// <summary>
        /// The count is an int?, so links built here can pass a number but never "all".
        /// </summary>
        public static string BuildUrl(int applicationId, string releaseNumber = null, string groupName = null, int? count = null)
        {
            return BuildBaseUrl<BuildTestResultsPage>(applicationId, Arg("ReleaseNumber", releaseNumber), Arg("GroupName", groupName), Arg("Count", count));
        }

        protected override async Task CreateChildControlsAsync()
        {
            this.Title = this.ApplicationInfo.Application_Name + " Unit Tests";
            System.Collections.Generic.IList<Privobex.BuildMaster.Data.Tables.BuildTestResults_TestGroupResults> testResults;
            System.Collections.Generic.IList<Privobex.BuildMaster.Data.Tables.BuildTestResults_AllGroups> groups;
            System.Collections.Generic.IList<Privobex.BuildMaster.Data.Tables.Releases_Slim> releases;
            // All three queries run on one context that is disposed before any control is built.
            // Their results must therefore be held in the lists first.
            using (var db = new DB.Context())
            {
                // For Count, "all" sends a null limit. Any other value is parsed, so "100" gives
                // 100, and 25 is used when ParseInt yields null.
                testResults = await db.BuildTestResults_GetTestGroupResultsForApplicationAsync(this.ApplicationId, this.ReleaseNumber.NullIf(String.Empty), null, this.GroupName.NullIf(String.Empty), this.Count != "all" ? (int?)(this.Count.ParseInt() ?? 25) : null);
                groups = await db.BuildTestResults_GetAllGroupsAsync();
                releases = await db.Releases_GetReleasesSlimAsync(this.ApplicationId, null, null, null);
            }

            var resultsTable = new StyledTable(new StyledTableHeaderRow("Release", "Build", "Group", "Results"));
            foreach (var result in testResults)
            {
                // Rows with no release number show "-". Otherwise the link takes Release_Id.Value,
                // so Release_Id must be set whenever Release_Number is.
                resultsTable.Rows.Add(new StyledTableRow(
                    result.Release_Number == null ? (object)"-" : new A(ReleaseOverviewPage.BuildUrl((ApplicationId)result.Application_Id, result.Release_Id.Value), result.Release_Number),
                    new A(BuildOverviewPage.BuildUrl(result), result.Build_Number),
                    result.Group_Name,
                    new MiniProgressBar(
                        new A(TestResultsPage.BuildUrl(result.Execution_Id, null, null, null), $"{result.Passed_Tests}/{result.Total_Tests} passed")
                    )
                    {
                        // Each band is its count out of Total_Tests, in the order passed, failed,
                        // inconclusive. The .Value calls need every count to be non-null.
                        Bands =
                        {
                            new MiniProgressBarBand(result.Passed_Tests.Value, result.Total_Tests.Value, "#499E8D"),
                            new MiniProgressBarBand(result.Failed_Tests.Value, result.Total_Tests.Value, "#DE5948"),
                            new MiniProgressBarBand(result.Inconclusive_Tests.Value, result.Total_Tests.Value, "#EE9D66")
                        }
                    }
                ));
            }

            // With no results, one cell spans all four header columns.
            if (testResults.Count == 0)
            {
                resultsTable.Rows.Add(new StyledTableRow(
                    new StyledTableCell("No test results to display.") { ColumnSpan = 4 }
                ));
            }

            // Each numeric option uses its number as its value. The "all" option sends "all", the
            // exact string checked when the query is built.
            var countSelect = new Select(
                from n in new int[] { 25, 50, 100, 250, 500, 1000 }
                select new Option(n.ToString()),
                new Option("all", "all")
            );

            // "any" sends an empty string, which becomes null, so no group filter applies.
            var groupSelect = new Select(
                new Option("any", String.Empty),
                from g in groups.OrderBy(g => g.Group_Name)
                select new Option(g.Group_Name)
            );

            // Releases are listed newest first by sequence. Each option shows the release name but
            // submits the release number.
            var releaseSelect = new Select(
                new Option("any", String.Empty),
                from r in releases.OrderByDescending(r => r.Release_Sequence)
                select new Option(r.Release_Name, r.Release_Number)
            );

            // The keys must match the query string properties so that a submitted choice binds
            // back on the next request.
            var filter = new SimpleFilter(resultsTable);
            filter.Add("ReleaseNumber", releaseSelect);
            filter.Add("GroupName", groupSelect);
            filter.Add("Count", countSelect);
            this.HeadContent.Add(filter);

            // The banner reuses the same select instances that were added to the filter.
            var ctx = new ApplicationNavigationBanner(this.ApplicationId, "Unit Tests",
                new BannerSection("Release:", releaseSelect),
                new BannerSection("Group:", groupSelect),
                new BannerSection("Count:", countSelect)
            );

            // The "Unit Tests" tab is the only one marked active, and it links to this page with
            // no filters.
            this.MainContent.Add(
                ctx,
                new ContentContainer(
                    new UnderlinedTabs(
                        new Tab("Builds", ListBuildsPage.BuildUrl((ApplicationId)(int?)this.ApplicationId), false),
                        new Tab("Triggers", ApplicationAutomaticBuildTriggersPage.BuildUrl(this.ApplicationId), false),
                        new Tab("Deployments", ExecutionHistoryPage.BuildUrl(this.ApplicationId, null, null, null), false),
                        new Tab("Unit Tests", BuildUrl(this.ApplicationId, null, null, null), true)
                    ),
                    resultsTable
                )
            );
        }
    }
}
