/*
 * Shows one issue of an application in a modal table: title, type, status, release, creator,
 * tracker link and description. Rows are hidden wherever the field is null. Issues flagged as
 * BuildMaster issues also get close/re-open and edit buttons, shown according to permission checks
 * for the current application. If no issue matches, an error box with only a close button replaces
 * the table.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls.CoreLayout;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Tables = Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Issues
{
    [ApplicationNavigationCategory(PrimaryApplicationNavigationCategory.Settings)]
    [CanonicalUrl("/issues/view")]
    [ModalPage(Width = 700, Height = 500)]
    [PageTitle("View Issue")]
    [SecuredTaskRequired(BuildMasterSecuredTask.IssuesView)]
    internal sealed class ViewIssuePage : BuildMasterSimplePage, IApplicationHandler
    {
        /// <summary>
        /// Required query-string argument; together with ApplicationId it identifies the issue to
        /// load.
        /// </summary>
        [QueryStringArgument]
        public int IssueId { get; set; }

        /// <summary>
        /// Has no query-string attribute; BuildUrl hands it to BuildUrlBase separately from the
        /// IssueId argument.
        /// </summary>
        public ApplicationId ApplicationId { get; set; }

        public static string BuildUrl(ApplicationId applicationId, int issueId)
        {
            return BuildUrlBase<ViewIssuePage>(
                applicationId,
                Arg("IssueId", issueId)
            );
        }

        protected override void CreateChildControls()
        {
            var issue = DB.Issues_GetIssue(this.ApplicationId, this.IssueId);
            // A null lookup shows the error box and stops, so nothing below runs against a missing
            // issue.
            if (issue == null)
            {
                this.ShowError("The associated issue was not found.");
                return;
            }

            // Computed once for the current application; this flag controls the close/re-open
            // button and the Operations heading.
            bool canView = WebUserContext.CanPerformTask(
                task: BuildMasterSecuredTask.IssuesModify,
                applicationId: this.ApplicationId
            );

            // Controls the edit button, and together with the flag above it decides whether the
            // Operations heading appears.
            bool canModify = WebUserContext.CanPerformTask(
                task: BuildMasterSecuredTask.IssuesModify,
                applicationId: this.ApplicationId
            );

            // The label and the action both depend on Closed_Indicator as read at render time, so
            // one click toggles the state. The modal is then closed with true.
            var closeReopenButton = new PostBackButtonLink
            {
                InnerText = issue.Closed_Indicator ? "Re-open Issue" : "Close Issue",
                Visible = canView,
                Click = () =>
                {
                    if (issue.Closed_Indicator)
                        DB.Issues_ReopenIssue(this.ApplicationId, this.IssueId);
                    else
                        DB.Issues_CloseIssue(this.ApplicationId, this.IssueId);

                    this.CloseModalWindow(true);
                }
            };

            var editButton = new ButtonLink
            {
                Visible = canModify,
                InnerText = "Edit Issue",
                Href = CreateOrEditIssuePage.BuildUrl(this.ApplicationId, issueId: this.IssueId)
            };

            // Closed issues use the plain block and open ones the success block. The tracker's
            // status text takes precedence, so a closed issue without tracker status reads
            // "Closed".
            var status = issue.Closed_Indicator ? InfoBlockType.Normal : InfoBlockType.Success;
            var statusText = issue.IssueTracker_IssueStatus_Text ?? (issue.Closed_Indicator ? "Closed" : "Open");

            // The Status cell appends " on " and the formatted close date through ConcatNE. The
            // description body is passed a second flag that is true only when the issue has no
            // tracker ID.
            this.MainContent.Add(
                new StyledTable(
                    new StyledTableRow(
                        new StyledTableCell(new B(issue.Title_Text)) { ColumnSpan = 2 }
                    ),
                    new StyledTableRow("Type", issue.Type_Text ?? "") { Visible = issue.Type_Text != null },
                    new StyledTableRow("Status", new InfoBlock(statusText, PrivobexLib.Util.ConcatNE(" on ", WUtil.FormatUtcDateTime(issue.ClosedOn_Date))) { BlockType = status, Solid = false }),
                    new StyledTableRow("Release", issue.Release_Name ?? "(no release)"),
                    new StyledTableRow("Created", WUtil.FormatFriendlyUserActionTime(issue.CreatedBy_User_Name, issue.CreatedOn_Date)),
                    new StyledTableRow("Issue Tracker ID", new A(issue.IssueTracker_IssueId_Text ?? "") { Target = "_blank", Href = issue.IssueTracker_IssueUrl_Text }) { Visible = issue.IssueTracker_IssueId_Text != null },
                    new StyledTableRow(new StyledTableCell(new B("Description")) { ColumnSpan = 2, Visible = issue.Description_Text != null }),
                    new StyledTableRow(new StyledTableCell(new LiteralHtml(issue.Description_Text ?? "", issue.IssueTracker_IssueId_Text == null)) { ColumnSpan = 2, Visible = issue.Description_Text != null }),
                    new StyledTableRow(new StyledTableCell(new B("Operations")) { ColumnSpan = 2 })
                    {
                        // The heading appears only for BuildMaster issues where the user holds at
                        // least one of the two permissions.
                        Visible = issue.BuildMasterIssue_Indicator && (canView || canModify)
                    },
                    new StyledTableRow(
                        new StyledTableCell(
                            new ActionButtonContainer(closeReopenButton, " ", editButton)
                        )
                        {
                            ColumnSpan = 2
                        })
                    {
                        // This depends only on the indicator; the buttons inside hide themselves,
                        // so the row can show with no visible buttons.
                        Visible = issue.BuildMasterIssue_Indicator
                    }
                ),
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Wraps the given content in a Div inside an error InfoBox and adds only a close button,
        /// with no issue table.
        /// </summary>
        private void ShowError(params object[] content)
        {
            this.MainContent.Add(
                new InfoBox(InfoBoxType.Error, new Div(content)),
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
