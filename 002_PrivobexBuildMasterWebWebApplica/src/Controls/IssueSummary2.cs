/*
 * Builds the issue panel for a release: the constructor creates a titled container with an
 * optional "add issue" modal link and an AJAX placeholder, and that placeholder later calls
 * ProcessRequestAsync with the application id and release number in its query string. The handler
 * checks view rights, then BuildContentAsync asks the service to pull external issues for an
 * active release. It polls each issue source for up to about ten seconds and adds a warning when a
 * pull failed or is still pending. Finally it renders the release's issues through
 * CreateIssuesTable. The query arguments are the only data carried from the constructor to the
 * AJAX request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls.Layout;
using Privobex.BuildMaster.Web.WebApplication.Pages;
using Privobex.BuildMaster.Web.WebApplication.Pages.Issues;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    internal sealed class IssueSummary2 : Div
    {
        public IssueSummary2(DataModels.ReleaseModel model)
        {
            var app = model.ApplicationModel.Application;
            var appConfig = model.ApplicationModel.ApplicationConfiguration;

            // When issues are hidden for the application, the control stays an empty Div with no
            // heading or placeholder.
            if (!appConfig.DisplayIssues)
                return;

            // Both the task permission and the application's AllowBuildMasterIssues flag must hold
            // before the "add issue" link is shown.
            var canCreateNewIssues = WebUserContext.CanPerformTask(BuildMasterSecuredTask.CreateIssueForRelease, null, app.Application_Id, null, null) && appConfig.AllowBuildMasterIssues;

            var heading = new TitledContainerHeading("Issues");
            if (canCreateNewIssues)
            {
                heading.Controls.Add(
                    new ActionButtonContainer(new ModalHyperLink { InnerText = "add issue", Href = CreateOrEditIssuePage.BuildUrl((ApplicationId)app.Application_Id, model.Release.Release_Number) })
                );
            }

            // The renderer runs ProcessRequestAsync in a separate request, so the query-string
            // keys set here must match the keys read in that handler.
            var issuesRenderer = new AjaxDelegateRenderer(ProcessRequestAsync)
            {
                LoadingContent = new P("Refreshing external issues..."),
                QueryStringArguments =
                {
                    { "ApplicationId", model.Release.Application_Id.ToString() },
                    { "ReleaseNumber", model.Release.Release_Number }
                }
            };
            // The fixed ID is assigned only when the control already belongs to a page.
            if (this.Page != null)
                issuesRenderer.ID = "divIssueSummaryContent";

            this.Controls.Add(
                new TitledContainer(
                    heading,
                    issuesRenderer
                )
            );
        }

        /// <summary>
        /// Along with jQuery, the side-by-side script from SimpleTabs is registered for the page.
        /// </summary>
        protected override IEnumerable<ClientResource> GetClientResources()
        {
            yield return PrivobexLibCR.jquery;
            yield return new SimpleTabs().GetSideBySideJavaScriptResource();
        }

        [AjaxMethod]
        private static async System.Threading.Tasks.Task ProcessRequestAsync(HttpContext context)
        {
            // int.Parse throws on a missing or non-numeric ApplicationId, and the privilege check
            // throws before any HTML is written.
            int applicationId = int.Parse(context.Request.QueryString["ApplicationId"]);
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.ViewIssues, applicationId: applicationId);
            var releaseNumber = context.Request.QueryString["ReleaseNumber"];

            using (var writer = new SlimHtmlTextWriter(context.Response.Output))
            {
                // The whole content is built before anything is written, so a cancellation yields
                // only the error block and no partial table.
                var content = await BuildContentAsync(context, applicationId, releaseNumber);

                content.WriteHtml(writer);
            }
        }

        private static async System.Threading.Tasks.Task<ISimpleControl> BuildContentAsync(HttpContext context, int applicationId, string releaseNumber)
        {
            try
            {
                var container = new SimplePageControl();

                // The time is taken before the pull is requested, so only sources whose
                // Last_Pull_Date is later than this moment count as refreshed.
                var now = DateTime.UtcNow;
                var release = await Privobex.BuildMaster.Data.DB.Releases_GetReleaseSlimAsync(applicationId, releaseNumber);
                if (release.ReleaseStatus_Name == "Active")
                {
                    // This only requests the pull; the loop below waits for the sources to report
                    // that it finished.
                    BuildMasterServiceMessenger.RunIssuePullExecuter(releaseId: release.Release_Id);

                    var issueSources = await Privobex.BuildMaster.Data.DB.IssueSources_GetIssueSourcesAsync(applicationId);
                    // A set of source ids shrinks as sources finish; it also drops duplicate ids.
                    var pendingIssuesSources = new SortedSet<int>(issueSources.Select(s => s.IssueSource_Id));
                    // The count is taken before polling, because the loop removes entries from the
                    // set.
                    bool singleIssueSource = pendingIssuesSources.Count == 1;

                    string lastError = null;
                    // There are at most ten rounds, each after a one-second delay, so the wait is
                    // about ten seconds plus query time; the loop stops early once every source
                    // has pulled.
                    for (int i = 0; i < 10 && pendingIssuesSources.Any(); i++)
                    {
                        await System.Threading.Tasks.Task.Delay(1000);

                        // The loop runs over a copy of the set because Remove changes
                        // pendingIssuesSources inside the loop.
                        foreach (var issueSourceId in pendingIssuesSources.ToSortedSet())
                        {
                            var source = await DB.IssueSources_GetIssueSourceAsync(issueSourceId);
                            if (source.Last_Pull_Date > now)
                            {
                                // This keeps the error text of the last source found finished,
                                // which is null when that pull reported no error.
                                lastError = source.Last_Error_Text;
                                pendingIssuesSources.Remove(issueSourceId);
                            }
                        }
                    }

                    // A pull error is shown only when the application has exactly one source; with
                    // several sources, only the timeout warning can appear, and only if some
                    // source never finished.
                    if (singleIssueSource && lastError != null)
                    {
                        container.Controls.Add(
                            InfoBox.Warning(
                                new P("There was an error refreshing issues:", lastError, "Check the ", new A(IssueSourcesOverviewPage.BuildUrl(), "issue sources page"), " for more information.")
                            )
                        );
                    }
                    else if (pendingIssuesSources.Any())
                    {
                        container.Controls.Add(
                            InfoBox.Warning(
                                new P("External issues could not be refreshed after ten seconds; these issues may be out of date. ", "Check the ", new A(IssueSourcesOverviewPage.BuildUrl(), "issue sources page"), " for more information.")
                            )
                        );
                    }
                }

                var userContext = UserContext.Current;
                // If TryCreate returns null, a default configuration is used.
                var appConfig = ApplicationConfiguration.TryCreate(ApplicationCache.GetApplication(applicationId)) ?? new Privobex.BuildMaster.Applications.ApplicationConfiguration();
                var canManage = userContext.CanPerformTask(BuildMasterSecuredTask.CreateIssueForRelease, null, applicationId, null, null);
                var canCreateNewIssues = canManage && appConfig.AllowBuildMasterIssues;

                var issues = await Privobex.BuildMaster.Data.DB.Issues_GetIssuesAsync(applicationId, releaseNumber);

                // The early return keeps any refresh warning already added and shows an info box
                // in place of an empty table.
                if (issues.Count == 0)
                {
                    container.Controls.Add(
                        InfoBox.Info(
                            new P("There are no issues associated with this release.")
                        )
                    );

                    return container;
                }

                // prevent unexpected issues from breaking the design of the UI
                var issuesDivContainer = new Div
                {
                    IsIdRequired = false,
                    Class = "issue-table-container",
                    Controls =
                    {
                        CreateIssuesTable(canManage, issues)
                    }
                };
                container.Controls.Add(issuesDivContainer);

                return container;
            }
            catch (System.Threading.Tasks.TaskCanceledException)
            {
                // Cancellation of any awaited call above becomes an error block; other exceptions
                // are not caught here.
                return InfoBlock.Error("Request cancelled.");
            }
        }

        /// <summary>
        /// Each issue adds two rows: a four-cell summary row and a full-width description row.
        /// </summary>
        private static StyledTable CreateIssuesTable(bool canManage, IEnumerable<Privobex.BuildMaster.Data.Tables.Issues_Extended> issues)
        {
            var table = new StyledTable
            {
                Class = "issues-table"
            };

            foreach (var issue in issues)
            {
                InfoBlock status;
                // The tracker's status text is shown when present; otherwise closed issues show
                // "Closed" and open ones "Open".
                if (issue.Closed_Indicator)
                    status = InfoBlock.Success(issue.IssueTracker_IssueStatus_Text ?? "Closed");
                else
                    status = InfoBlock.Warning(issue.IssueTracker_IssueStatus_Text ?? "Open");

                A issueLink;
                // Issues without an external URL link to the internal view page in a modal, and
                // the others open the tracker URL in a new tab. The label falls back to "#" plus
                // the id, so Issue_Id 42 gives "#42".
                if (string.IsNullOrEmpty(issue.IssueTracker_IssueUrl_Text))
                {
                    issueLink = new ModalHyperLink(ViewIssuePage.BuildUrl((ApplicationId)issue.Application_Id, issue.Issue_Id), issue.IssueTracker_IssueId_Text ?? $"#{issue.Issue_Id}");
                }
                else
                {
                    issueLink = new A(issue.IssueTracker_IssueUrl_Text, issue.IssueTracker_IssueId_Text ?? $"#{issue.Issue_Id}")
                    {
                        Target = "_blank",

                    };
                }

                // The title cell takes 80% of the width, while the link and status cells are sized
                // by the "content-width" class.
                table.Rows.Add(
                    new StyledTableRow
                    (
                        new StyledTableCell(issueLink) { Class = "content-width" },
                        new StyledTableCell(issue.Type_Text),
                        new StyledTableCell(status) { Class = "content-width" },
                        new StyledTableCell(issue.Title_Text) { Width = CssUnit.Percentage(80) }
                    )
                );

                // The description spans all four summary columns, and LiteralHtml's second
                // argument is true only for issues with no tracker issue id.
                table.Rows.Add(
                    new StyledTableRow(
                        new StyledTableCell(new LiteralHtml(issue.Description_Text, issue.IssueTracker_IssueId_Text == null)) { ColumnSpan = 4, Style = "font-size: 90%" })
                );
            }

            return table;
        }
    }
}
