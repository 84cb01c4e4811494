/*
 * Shows one application's issues in a table that the user can filter by release, status, type and
 * row count. These filters come from optional query-string arguments. The header dropdowns are
 * bound to those same argument names through a filter attached to the table. CreateChildControls
 * makes the table first, then adds the header and banner, then loads the issues and fills the rows
 * and action links. Two AJAX methods delete a locally created issue or trigger a pull from the
 * external tracker. Each one checks the caller's permission for the given application before
 * acting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.Security;
using Privobex.Web.Controls.Layout;
using Privobex.Web.PageFree;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.Web.Handlers;
using Privobex.BuildMaster.Web.Security;
using Privobex.Web.HttpArgs;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Issues
{
    [CanonicalUrl("/issues")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ViewIssues)]
    [PageTitle("Issues")]
    internal sealed class IssuesOverviewPage : BuildMasterSimplePage, IApplicationHandler
    {
        /// <summary>
        /// These optional arguments are read by GetIssues. Their names match the keys registered on
        /// the filter in CreateHeaderControls, which is how a dropdown choice reaches the query.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string ReleaseNumber { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string Status { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string Type { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string Count { get; set; }

        public ApplicationId ApplicationId { get; set; }

        public static string BuildUrl(ApplicationId applicationId, string releaseNumber = null)
        {
            // Only the release number is added as an extra argument, so a link built here starts
            // with the status, type and count filters unset.
            return BuildUrlBase<IssuesOverviewPage>(applicationId, Arg("ReleaseNumber", releaseNumber));
        }

        protected override void CreateChildControls()
        {
            // The table is created once and handed to both builders, so the filter, the delete
            // buttons and the modal links all refresh this same instance.
            var tblIssues = new StyledTable
            {
                ID = "tblIssues",
                IsIdRequired = true,
                Class = "issues-table"
            };

            this.CreateHeaderControls(tblIssues);
            this.CreateMainControls(tblIssues);
        }

        [AjaxMethod]
        [ForceManualTaskValidation]
        private static void DeleteIssue(int applicationId, int issueId)
        {
            var user = UserContext.Current;
            // The permission is checked for the application in the request, not the page's
            // application, and the user's name goes into the thrown exception.
            if (!user.CanPerformTask(BuildMasterSecuredTask.ManageIssues, applicationId: applicationId))
                throw new SecuredTaskDeniedException(BuildMasterSecuredTask.ManageIssues, user.UserInfo.Name);
            
            DB.Issues_DeleteIssue(applicationId, issueId);
        }

        private void CreateHeaderControls(StyledTable tblIssues)
        {
            // The numeric choices match the sizes GetIssues can apply. The "all" value is the one
            // GetIssues treats as no limit.
            var cntCount = new Select(
                from n in new[] { 25, 50, 100, 250, 500 }
                select new Option(n.ToString()),
                new Option("all", "all")
            );
            var cntReleases = new Select(
                new Option("any release", ""),
                from r in DB.Releases_GetReleases((int?)this.ApplicationId)
                select new Option(r.Release_Name, r.Release_Number)
            );
            var cntStatus = new Select(
                new Option("any", ""),
                new Option("open"),
                new Option("closed")
            );
            // The "uncategorized" option carries the marker value "<NULL>", which GetIssues turns
            // into a match on issues with no type. Null type texts are left out of the list so
            // they do not appear twice.
            var cntType = new Select(
                new Option("any type", ""),
                new Option("uncategorized", "<NULL>"),
                from t in DB.Issues_GetIssueTypes()
                where t.Type_Text != null
                select new Option(t.Type_Text)
            );

            // Each key must equal a query-string property name read by GetIssues; a mismatched key
            // would leave that dropdown with no effect on the query.
            var filter = new SimpleFilter(tblIssues);
            filter.Add("Count", cntCount);
            filter.Add("ReleaseNumber", cntReleases);
            filter.Add("Status", cntStatus);
            filter.Add("Type", cntType);

            this.HeadContent.Add(filter);

            this.MainContent.Add(
                new ApplicationNavigationBanner(
                    this.ApplicationId,
                    this.Title,
                    new BannerSection("Count:", cntCount),
                    new BannerSection("Release:", cntReleases),
                    new BannerSection("Status:", cntStatus),
                    new BannerSection("Type:", cntType)
                )
            );
        }

        private void CreateMainControls(StyledTable tblIssues)
        {
            var app = ApplicationCache.GetApplication(this.ApplicationId);
            // When TryCreate returns null, a default configuration is used, so later reads of
            // AllowBuildMasterIssues do not need a null check.
            var appSettings = ApplicationConfiguration.TryCreate(app) ?? new ApplicationConfiguration();

            this.Title = $"{app.Application_Name} Issues";

            bool canEdit = this.User.CanPerformTask(BuildMasterSecuredTask.ViewApplicationIssueSource, applicationId: this.ApplicationId);
            // canClose needs either canEdit or ManageIssues, and the application must also allow
            // issues. For example, a user with ManageIssues on an application where
            // AllowBuildMasterIssues is false gets no delete buttons and no "add issue" link.
            bool canClose = (canEdit || this.User.CanPerformTask(BuildMasterSecuredTask.ManageIssues, applicationId: this.ApplicationId)) && appSettings.AllowBuildMasterIssues;

            var issues = this.GetIssues();
            foreach (var i in issues)
            {
                InfoBlock statusLabel;
                // The tracker's own status text, when present, replaces the default "Closed" or
                // "Open" label; the indicator only chooses the colour.
                if ((bool)i.Closed_Indicator)
                    statusLabel = InfoBlock.Success(i.IssueTracker_IssueStatus_Text ?? "Closed");
                else
                    statusLabel = InfoBlock.Warning(i.IssueTracker_IssueStatus_Text ?? "Open");

                A link;
                // Issues with no tracker URL open the local view page in a modal. Others open the
                // tracker URL in a new tab. The label is the tracker's issue id, or "#" plus the
                // local id, such as "#42".
                if (string.IsNullOrEmpty(i.IssueTracker_IssueUrl_Text))
                    link = new ModalHyperLink(ViewIssuePage.BuildUrl(i.Application_Id, i.Issue_Id), i.IssueTracker_IssueId_Text ?? $"#{i.Issue_Id}");
                else
                    link = new A(i.IssueTracker_IssueUrl_Text, (i.IssueTracker_IssueId_Text ?? $"#{i.Issue_Id}")) { Target = "_blank" };

                // Each issue produces two rows: this six-cell summary and a description row below
                // it. The delete button appears only for issues with no tracker id, and only when
                // canClose is true.
                tblIssues.Rows.Add(
                    new StyledTableRow(
                        new StyledTableCell(link) { Class = "content-width" },
                        new StyledTableCell(i.Release_Name),
                        new StyledTableCell(i.Type_Text) { Class = "content-width" },
                        new StyledTableCell(statusLabel) { Class = "content-width" },
                        new StyledTableCell(i.Title_Text),
                        new SmallDeleteActionButton(ActionHandlerDirective.Create<int, int>(DeleteIssue, i.Application_Id, i.Issue_Id))
                        {
                            Visible = canClose && (i.IssueTracker_IssueId_Text == null),
                            ConfirmationMessage = "Are you sure you want to delete this issue? This action cannot be undone.",
                            UpdateOnClose = tblIssues
                        }
                    )
                );

                tblIssues.Rows.Add(
                    new StyledTableRow(
                        new StyledTableCell(new LiteralHtml(i.Description_Text, (i.IssueTracker_IssueId_Text == null))) { ColumnSpan = 6, Style = "font-size: 90%" }
                    )
                );
            }

            if (issues.Count == 0)
            {
                tblIssues.Rows.Add(
                    new StyledTableRow(
                        new StyledTableCell("There are no issues to display.") { ColumnSpan = 6 }
                    )
                );
            }

            // The notice appears whenever the application disallows new issues. Its sentence gains
            // a clause about external sources only when no issues were loaded.
            bool showConfigureApplicationWarning = !appSettings.AllowBuildMasterIssues;

            // Quick refresh is always offered. The configure link is added only with canEdit, and
            // the add-issue link only with canClose, so the links always appear in that order.
            var optionalActions = new List<ISimpleControl>() {
                        new ActionHyperLink(ActionHandlerDirective.CreateAsync<int>(QuickRefreshAsync, app.Application_Id), "quick refresh")
                        {
                            UpdateOnClose = tblIssues
                        }
                    };

            if (canEdit)
            {
                optionalActions.Add(
                    new ModalHyperLink(EditApplicationIssueSourcePage.BuildUrl(this.ApplicationId), "configure external source")
                    {
                        UpdateOnClose = tblIssues
                    }
                );
            }
            if (canClose)
            {
                optionalActions.Add(
                    new ModalHyperLink(CreateOrEditIssuePage.BuildUrl(this.ApplicationId, this.ReleaseNumber), "add issue")
                );
            }

            this.MainContent.Add(
                new ContentContainer(
                    new TitledContainer(
                        new TitledContainerHeading("Issues Overview", new ActionButtonContainer(optionalActions.Interleave(() => new LiteralHtml(" | ")))),
                        new InfoBox(
                            new P(
                                "This application is not ",
                                new A(AdvancedApplicationSettingsPage.BuildUrl(this.ApplicationId), "configured"),
                                " to allow new issues to be created" + (issues.Count() == 0 ? ", and has not pulled any issues from an external source." : ".")
                            )
                        )
                        {
                            BoxType = InfoBoxType.Information,
                            Visible = showConfigureApplicationWarning
                        },
                        tblIssues
                    )
                    { Class = "issue-table-container" }
                )
            );
        }

        [AjaxMethod]
        [ForceManualTaskValidation]
        private static async Task QuickRefreshAsync(int applicationId)
        {
            var user = UserContext.Current;
            // Only ViewIssues for the target application is required, so a user who may view
            // issues can trigger a pull even without manage rights.
            if (!user.CanPerformTask(BuildMasterSecuredTask.ViewIssues, applicationId: applicationId))
                throw new SecuredTaskDeniedException(BuildMasterSecuredTask.ViewIssues, user.UserInfo.Name);
            // The pull is requested for this one application only. The following delay keeps the
            // request open for one second before the caller refreshes the table.
            BuildMasterServiceMessenger.RunIssuePullExecuter(null, applicationId);
            await Task.Delay(1000); // hack as the UI does not actually receive new data from the network call, page just refreshes.
        }

        private IList<Data.Tables.Issues_Extended> GetIssues()
        {
            // The database query already narrows by application and release. Status, type and
            // count are then applied in memory, in that order, so the count limits the rows that
            // remain after filtering.
            IEnumerable<Data.Tables.Issues_Extended> issues = DB.Context.Default.Issues_GetIssues(this.ApplicationId, this.ReleaseNumber);

            if (!string.IsNullOrEmpty(this.Status))
            {
                // Matching is case-insensitive, and any status other than open or closed applies
                // no status filter.
                if (string.Equals(this.Status, "Closed", StringComparison.OrdinalIgnoreCase))
                    issues = from i in issues where (bool)i.Closed_Indicator select i;
                else if (string.Equals(this.Status, "Open", StringComparison.OrdinalIgnoreCase))
                    issues = from i in issues where !(bool)i.Closed_Indicator select i;
            }

            if (!string.IsNullOrEmpty(this.Type))
            {
                // The "<NULL>" marker from the type dropdown selects uncategorized issues; any
                // other value matches the type text case-insensitively.
                if (this.Type == "<NULL>")
                    issues = from i in issues where i.Type_Text == null select i;
                else
                    issues = from i in issues where this.Type.Equals(i.Type_Text, StringComparison.OrdinalIgnoreCase) select i;
            }

            // "all" gives null, and a null parse result falls back to 25. Because null > 0 is
            // false, "all" skips Take, and so does a parsed value of zero or less. For example,
            // "100" keeps the first 100 filtered issues.
            int? count = this.Count == "all" ? (int?)null : (AH.ParseInt(this.Count) ?? 25);
            if (count > 0)
                issues = issues.Take(count.Value);

            // The result is materialized so that CreateMainControls can count and iterate it
            // without running the query again.
            return issues.ToList();
        }

    }
}
