/*
 * Renders a modal form that creates a new issue for an application or edits an existing one,
 * choosing the mode by whether the IssueId query argument is present. In both modes the same input
 * controls are built first. In edit mode the stored issue's values are then loaded into those
 * controls. The OK button's click handler reads the controls when the postback arrives, writes an
 * update or an insert, and closes the modal. When a check fails, ShowError adds an error box and a
 * Close button, and CreateChildControls returns before any form fields are added.
 */
using System.Linq;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.CoreLayout;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.Data;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.BuildMaster.Web.Security;
using SimpleHtml = Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Issues
{
    [ApplicationNavigationCategory(PrimaryApplicationNavigationCategory.Settings)]
    [CanonicalUrl("/issues/edit")]
    [ModalPage(Width = 650, Height = 400)]
    [SecuredTaskRequired(BuildMasterSecuredTask.EditIssue)]
    internal sealed class CreateOrEditIssuePage : BuildMasterSimplePage, IApplicationHandler
    {
        [QueryStringArgument(IsOptional = true)]
        public string ReleaseNumber { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string BuildNumber { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? IssueId { get; set; }
        public ApplicationId ApplicationId { get; set; }

        public static string BuildUrl(ApplicationId applicationId, string releaseNumber = null, string buildNumber = null, int? issueId = default) => BuildUrlBase<CreateOrEditIssuePage>(applicationId, Arg(nameof(ReleaseNumber), releaseNumber), Arg(nameof(BuildNumber), buildNumber), Arg(nameof(IssueId), issueId));

        protected override void CreateChildControls()
        {
            this.Title = this.IssueId == null ? "Create Issue" : "Edit Issue"; 

            var app = ApplicationCache.GetApplication(this.ApplicationId);
            // If TryCreate returns null, a default configuration is used, so the
            // AllowBuildMasterIssues check below still runs.
            var appConfig = ApplicationConfiguration.TryCreate(app) ?? new ApplicationConfiguration();
            // Only creation is gated by AllowBuildMasterIssues; editing an existing issue goes
            // ahead even when the application disallows new BuildMaster issues.
            if (this.IssueId == null && !appConfig.AllowBuildMasterIssues)
            {
                this.ShowError("This application does not allow creating BuildMaster issues.");
                return;
            }

            var txtType = new AhTextInput
            {
                AutoCompleteValues = new[] { "Bug", "Feature", "Task" }
            };
            var txtTitle = new AhTextInput
            {
                Required = true
            };
            var txtDescription = new AhTextArea
            {
                Rows = 6
            };

            // The ReleaseNumber query argument only preselects a release here; in edit mode it is
            // overwritten by the stored issue's release further down.
            var ctlRelease = new ReleasePicker
            {
                ApplicationId = this.ApplicationId.Id,
                SelectedReleaseNumber = this.ReleaseNumber,
                OnlyActiveReleases = true,
                AllowAllReleases = true,
                AllReleasesText = "(unassigned)"
            };

            var chkClosed = new AhCheckboxInput
            {
                LabelText = "Closed"
            };

            var btnOK = new PostBackButtonLink
            {
                InnerText = this.IssueId == null ? "Create Issue" : "Save Issue",
                Click = () =>
                {
                    if (IssueId != null)
                    {
                        DB.Issues_UpdateIssue(this.ApplicationId, this.IssueId, ctlRelease.SelectedValue, txtType.Value, txtTitle.Value, txtDescription.Value, chkClosed.Checked);
                    }
                    else
                    {
                        DB.Issues_CreateIssue(this.ApplicationId, ctlRelease.SelectedValue, txtType.Value, txtTitle.Value, txtDescription.Value, chkClosed.Checked);
                    }

                    this.CloseModalWindow(true);
                }
            };

            // Loading happens after the controls are created, so stored values replace the
            // query-string defaults. For example, opening with ReleaseNumber=2.0 for an issue
            // stored under 1.5 shows 1.5.
            if (this.IssueId != null)
            {
                var issue = DB.Issues_GetIssue(this.ApplicationId, this.IssueId);
                if (issue == null)
                {
                    this.ShowError("The specified issue could not be found.");
                    return;
                }
                // Issues whose BuildMasterIssue_Indicator is false are refused here, so only
                // BuildMaster-created issues reach the prefill and save path.
                if (!issue.BuildMasterIssue_Indicator)
                {
                    this.ShowError("Issues synchronized from an external issue tracker cannot be edited.");
                    return;
                }

                ctlRelease.SelectedReleaseNumber = issue.Release_Number;
                txtType.Value = issue.Type_Text;
                txtTitle.Value = issue.Title_Text;
                txtDescription.Value = issue.Description_Text;
                chkClosed.Checked = issue.Closed_Indicator;
            }

            // Fields are added only after every check has passed. The Status checkbox is shown
            // only when the current user can perform EditIssue for this specific application.
            this.MainContent.Add(
                new SlimFormField("Release:", ctlRelease),
                new SlimFormField("Type:", txtType)
                {
                    HelpText = "The type of the issue is typically Bug, Feature, or Task, but may be any value. This field is used primarily for filtering purposes."
                },
                new SlimFormField("Issue title:", txtTitle),
                new SlimFormField("Issue description:", txtDescription),
                new SlimFormField("Status:", chkClosed)
                {
                    Visible = WebUserContext.CanPerformTask(BuildMasterSecuredTask.EditIssue, applicationId: this.ApplicationId)
                },
                new ActionButtonContainer(
                    btnOK,
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Appends an error box and a Close button to MainContent. Callers return immediately
        /// afterwards, so the error is the only content on the page.
        /// </summary>
        private void ShowError(params object[] content)
        {
            this.MainContent.Add(
                new InfoBox(InfoBoxType.Error, new SimpleHtml.Div(content)),
                new ActionButtonContainer(
                    new CloseModalButtonLink
                    {
                        InnerText = "Close"
                    }
                )
            );
        }
    }
}
