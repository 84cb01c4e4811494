/*
 * Shows the raw text of one raft item at a requested version in a popup window, along with its
 * name, type and last-modified details. The item is loaded asynchronously by RaftItemId and
 * Version. Beyond the view privilege on the class, an extra check requires ManagePlans for
 * OtterScript items and Edit for all other item types, scoped to the page's application.
 */
using System;
using System.Threading.Tasks;
using System.Web;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Rafts
{
    [CanonicalUrl("/rafts/items/view")]
    [PageTitle("View Raw Raft Item")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ViewRaftRepositories)]
    internal sealed class ViewRaftItemPage : RaftItemPage, IPrivilegesValidator
    {
        [QueryStringArgument]
        public string Version { get; set; }
        /// <summary>
        /// Pairs the item id with the version to show; both are read back as query arguments.
        /// </summary>
        public static string BuildUrl( RaftItemId raftItemId, string version)
        {
            return HttpArgumentProvider.BuildUrl<ViewRaftItemPage>(
                Arg(nameof(RaftItemId), raftItemId),
                Arg(nameof(Version), version)
            );
        }
        /// <summary>
        /// Renders in the popup layout rather than the full site layout.
        /// </summary>
        protected override FauxMasterPage FauxMasterPage => FauxMasterPages.PopupWindowPage;

        protected override async Task CreateChildControlsAsync()
        {
            var item = await RaftItems.GetItemAsync(this.RaftItemId, this.Version);
            // For example, item "build" of type OtterScript at version "3" gives the title "build
            // (OtterScript) #3"; the same text fills the Item row.
            this.Title = $"{item.ItemName} ({item.RaftItemId.ItemType}) #{this.Version}";
            // The header rows always read the item's properties; only the body falls back to "Item
            // not found" when the item does not exist.
            this.MainContent.Add(new StyledTable(
                new StyledTableRow("Item:", this.Title),
                new StyledTableRow("Modified:", item.ModifiedByUser.FormatFriendlyUserActionTime(item.LastWriteTime.UtcDateTime))),
                new Element("pre", item.Exists ? item.Item.ReadAllText() : "Item not found")
            );
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {
            // OtterScript items need the plan-management privilege; every other item type needs
            // Edit, checked against this page's application.
            var requiredPrivilege = this.RaftItemId.ItemType == RaftItemType.OtterScript ? BuildMasterSecuredTask.ManagePlans : BuildMasterSecuredTask.Edit;
            WebUserContext.ValidatePrivileges(requiredPrivilege, applicationId: this.ApplicationId);
        }
    }
}
