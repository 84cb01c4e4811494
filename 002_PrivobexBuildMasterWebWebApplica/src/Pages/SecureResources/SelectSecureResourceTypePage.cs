/*
 * Modal page that lists every registered SecureResource component type by name and description,
 * each linking to the editor for a new resource of that type. The optional application id from the
 * query string is carried into each link. Opening it requires the ManageSecureResources task.
 */
using System.Linq;
using Privobex.Extensibility.SecureResources;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.SecureResources
{
    [ModalPage, CanonicalUrl("/secure-resources/select-type"), PageTitle("Select Secure Resource Type")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageSecureResources)]
    internal sealed class SelectSecureResourceTypePage : BuildMasterSimplePage, ISecuredByApplicationShim
    {
        [QueryStringArgument(IsOptional = true)]
        public int? ApplicationId { get; set; }

        public static string BuildUrl(int? applicationId = null) => HttpArgumentProvider.BuildUrl<SelectSecureResourceTypePage>(Arg(nameof(ApplicationId), applicationId));

        protected override void CreateChildControls()
        {
            // Items are sorted by component name. Each editor URL carries the component type and
            // this page's ApplicationId, which the list page's create button supplies.
            this.MainContent.Add(new PickList(
                from c in ExtensionsManager.GetComponentsByBaseClass<SecureResource>().OrderBy(c => c.Name)
                select new PickListItem(EditSecureResourcePage.BuildUrl(c.ComponentType, this.ApplicationId, null), c.Name, c.Description)
            ),
            new ActionButtonContainer(new CloseModalButtonLink())
            );
        }
    }
}
