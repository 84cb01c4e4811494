/*
 * Modal page requiring ManageGlobalResources that lets the user pick which kind of raft repository
 * to create, then hands the chosen component type to EditRaftPage.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Web.Security;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Rafts
{
    [CanonicalUrl("/administration/rafts/new")]
    [ModalPage]
    [PageTitle("Select Raft Type to Create")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageGlobalResources)]
    internal sealed class SelectRaftTypePage : BuildMasterSimplePage
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<SelectRaftTypePage>();

        protected override void CreateChildControls()
        {
            // Every component deriving from RaftRepository2 becomes a pick-list entry, ordered by
            // name and shown with its description; the close button dismisses the modal without
            // choosing.
            this.MainContent.Add(
                new PickList(
                    from r in ExtensionsManager.GetComponentsByBaseClass<RaftRepository2>().OrderBy(r => r.Name)
                    select new PickListItem(EditRaftPage.BuildUrl(r.ComponentType), r.Name, r.Description)
                ),
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
