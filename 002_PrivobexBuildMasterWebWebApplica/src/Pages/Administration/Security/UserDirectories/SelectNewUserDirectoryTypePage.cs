/*
 * Shows a modal pick list of every loaded user directory extension. Each entry links to the create
 * page with that component's type, and the entry's name and description are shown as its label.
 */
using System.Linq;
using Privobex.BuildMaster.Extensibility;
using Privobex.Extensibility;
using Privobex.Extensibility.UserDirectories;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security.UserDirectories
{
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageServerLevelSecurity)]
    [PageTitle("Create New User Directory")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 350)]
    [CanonicalUrl("/administration/security/create-new-directory")]
    internal sealed class SelectNewUserDirectoryTypePage : BuildMasterSimplePage
    {
        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<SelectNewUserDirectoryTypePage>();
        }
        protected override void CreateChildControls()
        {
            this.MainContent.Add(
                new PickList(
                    ExtensionsManager.GetComponentsByBaseClass<UserDirectory>()
                        .OrderBy(e => e.Name.ToLowerInvariant().Contains("(legacy)"))
                        .Select(e => new PickListItem(CreateOrEditUserDirectoryPage.BuildUrl(e.ComponentType), e.Name, e.Description))

                ),
                new ActionButtonContainer(
                    new CloseModalButtonLink("Cancel")
                )
            );
        }
    }
}
