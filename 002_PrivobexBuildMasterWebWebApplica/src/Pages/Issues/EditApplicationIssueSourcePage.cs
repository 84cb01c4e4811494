/*
 * Routes the user to the external issue source configuration for one application, based on how
 * many issue sources belong to it. With none, it lists the installed issue source types, ordered
 * by name, as links to the issue source editor, or shows a notice when no extension supplies any.
 * With exactly one, it redirects straight to that source's editor. With several, it shows a
 * warning that points to the issue sources overview page. A Close button is appended after
 * whichever branch runs.
 */
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.CoreLayout;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.Extensibility.IssueSources;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.PageFree;
using SimpleHtml = Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Issues
{
    [Privobex.Security.SecuredTaskRequired(Privobex.Security.BuildMasterSecuredTask.ManageSettings)]
    [CanonicalUrl("/issues/external")]
    [ModalPage]
    [PageTitle("Configure External Issue Source")]
    internal sealed class EditApplicationIssueSourcePage : BuildMasterSimplePage, IApplicationHandler
    {
        public ApplicationId ApplicationId { get; set; }

        public static string BuildUrl(ApplicationId applicationId) => BuildUrlBase<EditApplicationIssueSourcePage>(applicationId);

        protected override void CreateChildControls()
        {
            // Every issue source is fetched and then filtered in memory by casting its
            // Application_Id to ApplicationId and comparing it with this page's application.
            var applicationIssueSources = DB.IssueSources_GetIssueSources()
                .Where(i => this.ApplicationId == (ApplicationId)i.Application_Id)
                .ToList();

            // Evaluates to null when the list is empty; the value is used only in the
            // single-source branch.
            var issueSourceId = applicationIssueSources.FirstOrDefault()?.IssueSource_Id;

            if (applicationIssueSources.Count == 0)
            {
                var issueSourceTypes = ExtensionsManager.GetComponentsByBaseClass<IssueSource>(default).OrderBy(c => c.Name).ToList();
                if (issueSourceTypes.Count == 0)
                {
                    this.MainContent.Add(
                        InfoBox.Info(
                            new SimpleHtml.P("There are no issue sources in any currently installed extensions."),
                            new SimpleHtml.P("Visit the ", new SimpleHtml.A(Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Extensions.ExtensionsOverviewPage.BuildUrl(), "Extensions page")
                            {
                                Target = "_top"
                            }, " to install an extension that contains one.")
                        )
                    );
                }
                else
                {
                    this.MainContent.Add(
                        new SimpleHtml.H2("Select Issue Source Type"),
                        new PickList(issueSourceTypes.Select(c => new PickListItem(EditIssueSourcePage.BuildUrl(null, c.ComponentType, applicationId: this.ApplicationId), c.Name, c.Description)))
                    );
                }
            }
            else if (applicationIssueSources.Count == 1)
            {
                var newUrl = EditIssueSourcePage.BuildUrl(issueSourceId, applicationId: this.ApplicationId);
                // A single match skips the picker and sends the browser directly to that source's
                // editor.
                base.Context.Response.RedirectAndCompleteRequest(newUrl);
            }
            else if (applicationIssueSources.Count > 1)
            {
                // When several sources are found, none is edited here; the user is sent to the
                // overview page to pick one.
                this.MainContent.Add(
                    InfoBox.Warning(
                        new SimpleHtml.P("This application has multiple issue sources configured; use the ", new SimpleHtml.A(IssueSourcesOverviewPage.BuildUrl(), "issue sources page")
                        {
                            Target = "_top"
                        }, " to configure these.")
                    )
                );
            }

            this.MainContent.Add(new ActionButtonContainer(
                new CloseModalButtonLink()
            ));
        }
    }
}
