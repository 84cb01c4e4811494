/*
 * Shows a modal form that starts a manual refresh of one issue source's issues. The user can pick
 * an application, but only when the source is not tied to one, and then a release. On postback it
 * serializes an IssueSourceExecution to persisted-object XML and creates a manual execution from
 * it. It then closes the modal, sending the user to ExecutionInProgressPage with RedirectUrl
 * carried along. When no issue source matches IssueSourceId, the page adds no content at all.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.BuildMaster.Windows.ServiceApplication.Issues;
using Privobex.Security;
using Privobex.Serialization;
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
    [ModalPage]
    [CanonicalUrl("/administration/issue-sources/pull")]
    [PageTitle("Refresh External Issues")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageExtensions)]
    internal sealed class RefreshExternalIssuesPage : BuildMasterSimplePage
    {
        /// <summary>
        /// Required query-string argument that selects the issue source to refresh.
        /// </summary>
        [QueryStringArgument]
        public int IssueSourceId { get; set; }
        /// <summary>
        /// Optional, and handed through unchanged to ExecutionInProgressPage once the execution is
        /// created.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string RedirectUrl { get; set; }

        /// <summary>
        /// Both values go into the query string under the same names as the two properties, so the
        /// page reads them back on load.
        /// </summary>
        public static string BuildUrl(int issueSourceId, string redirectUrl = null)
        {
            return HttpArgumentProvider.BuildUrl<RefreshExternalIssuesPage>(
                Arg("IssueSourceId", issueSourceId),
                Arg("RedirectUrl", redirectUrl)
            );
        }

        protected override void CreateChildControls()
        {
            var issueSource = DB.IssueSources_GetIssueSource(this.IssueSourceId);
            // A missing issue source renders an empty modal rather than an error message.
            if (issueSource == null)
                return;

            // The list starts with an empty-value "Sync all applications" entry, then applications
            // the user may view issues for, ordered by group and then name. The source's own
            // application is preselected. The list is hidden when the source is bound to an
            // application, and it auto-posts back so the release picker below reflects the new
            // choice.
            var ddlApplications = new SelectList(
                new[] { new SelectListItem("Sync all applications", "") }.Concat(
                    from a in ApplicationCache.GetApplications(false)
                    where WebUserContext.CanPerformTask(BuildMasterSecuredTask.IssuesView, applicationId: a.Application_Id)
                    orderby a.ApplicationGroup_Name, a.Application_Name
                    select new SelectListItem(a.Application_Name, a.Application_Id.ToString(), issueSource.Application_Id == a.Application_Id, a.ApplicationGroup_Name)
                )
            ) { AutoPostBack = true, Visible = issueSource.Application_Id == null };

            // Uses the source's fixed application, else the selected one; if parsing the selection
            // yields null, GetValueOrDefault turns it into 0.
            var ddlReleases = new ReleasePicker
            {
                ApplicationId = issueSource.Application_Id ?? AH.ParseInt(ddlApplications.SelectedValue).GetValueOrDefault(),
                OnlyActiveReleases = true,
                AllowAllReleases = true,
                AllReleasesText = "Sync all active releases"
            };
            var button = new PostBackButtonLink(
                text: "Refresh Issues",
                action: () => {
                    // Resolved the same way as for the picker but left nullable, so an unparsed
                    // selection gives a null ApplicationId instead of 0.
                    var releaseId = issueSource.Application_Id ?? AH.ParseInt(ddlApplications.SelectedValue);
                    Tables.Releases_Slim release = null;
                    // A release is fetched only when a specific number is picked; "Sync all active
                    // releases" leaves ReleaseId null.
                    if (ddlReleases.SelectedReleaseNumber != null)
                        release = DB.Releases_GetReleaseSlim(releaseId, ddlReleases.SelectedReleaseNumber);

                    var playParams = new IssueSourceExecution
                    {
                        IssueSourceId = issueSource.IssueSource_Id,
                        ApplicationId = releaseId,
                        ReleaseId = release?.Release_Id
                    };

                    // The serialized parameters become the execution's pipeline XML, and the
                    // service's high-availability setting is passed along.
                    var execId = DB.Executions_CreateManualExecution(
                        context: "Issue Source Refresh",
                        pipelineXml: Persistence.SerializeToPersistedObjectXml(playParams),
                        highAvailabilityActive: BuildMasterConfig.Service.HighAvailabilityMode
                    );

                    this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(execId.Value, this.RedirectUrl));
                }
            );


            // The Application row shows either the dropdown or the fixed application's name, never
            // both, because their Visible conditions are opposites.
            this.MainContent.Add(
                new SlimFormField("Issue source:", issueSource.IssueSource_Name),
                new SlimFormField("Application:", ddlApplications, new LiteralHtml(issueSource.Application_Name) { Visible = issueSource.Application_Id != null }),
                new SlimFormField("Release:", ddlReleases),
                new ActionButtonContainer(button, new CloseModalButtonLink { InnerText = "Cancel" })
            );
        }
    }
}
