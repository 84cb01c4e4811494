/*
 * Lists the issue source components found in installed extensions as a pick list sorted by name.
 * Each item links to EditIssueSourcePage with a null ID, the component's type and the incoming
 * ReturnUrl. When no component is found, a warning points the user to the Extensions page instead.
 */
using System.Linq;
using Privobex.Extensibility;
using Privobex.Extensibility.IssueSources;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Extensions;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Issues
{
    [ModalPage]
    [CanonicalUrl("/administration/issue-sources/select-type")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageExtensions)]
    internal class SelectIssueSourceTypePage : BuildMasterSimplePage
    {
        /// <summary>
        /// Optional, and copied unchanged into every edit link built below.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string ReturnUrl { get; set; }

        public static string BuildUrl(string returnUrl = null)
        {
            return HttpArgumentProvider.BuildUrl<SelectIssueSourceTypePage>(
                Arg("ReturnUrl", returnUrl)
            );
        }

        protected override void CreateChildControls()
        {
            this.Title = "Select Issue Source";

            // Materialized once, because the list is read twice: to decide whether the warning is
            // visible and to build the pick list.
            var issueSources = ExtensionsManager.GetComponentsByBaseClass<IssueSource>().ToList();

            // The warning is always added but is visible only when the list is empty. Its link
            // uses Target "_top" so the Extensions page opens in the top-level window rather than
            // the modal frame.
            this.MainContent.Add(
                new InfoBox(InfoBoxType.Warning,
                    "There are no issue sources in any currently installed extensions.",
                    new Element("br"),
                    "Visit the ",
                    new A(ExtensionsOverviewPage.BuildUrl(), "Extensions page") { Target = "_top" },
                    " to install an extension that contains one."
                ) { Visible = !issueSources.Any() },
                new PickList(from c in issueSources.OrderBy(c => c.Name) select new PickListItem(EditIssueSourcePage.BuildUrl(null, c.ComponentType, this.ReturnUrl), c.Name, c.Description)),
                new ActionButtonContainer(new CloseModalButtonLink())
            );
        }
    }
}
