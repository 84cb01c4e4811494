/*
 * Renders an admin page for one raft item, showing its raw text in an editable box next to its
 * details and recent versions. The raft is opened (and synchronized first if it supports that), up
 * to ten versions of the item are loaded, and the first one returned is treated as current: its
 * text, name, type and modifier fill the page. Posting back either deletes the whole item or
 * writes the text box's value back through RaftItems, and both then redirect to the item list for
 * the same raft and application. A single version can be deleted through an Ajax call, but that
 * button is shown only for database-backed rafts with more than one listed version.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.RaftRepositories;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration;
using Privobex.BuildMaster.Web.WebApplication.Pages.Rafts;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Rafts
{
    [CanonicalUrl("/rafts/items/edit")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageServer)]
    [PageTitle("Edit Raw Raft Item")]
    internal sealed class EditRaftItemPage : RaftItemPage
    {
        /// <summary>
        /// The item id is the only query argument, so the raft, application, type and name all
        /// travel inside that one value.
        /// </summary>
        public static string BuildUrl(RaftItemId raftItemId)
        {
            return HttpArgumentProvider.BuildUrl<EditRaftItemPage>(
                Arg("RaftItemId", raftItemId)
            );
        }

        protected override async Task CreateChildControlsAsync()
        {
            // The raft is disposed when control building ends; the postback handlers below do not
            // use it, and go through RaftItems with the item id instead.
            using (var raft = await this.CreateRaftAsync()) 
            {
                // Synchronizing before the read makes the version list reflect the raft's current
                // contents rather than a stale local copy.
                if (raft is ISyncRaft syncRaft)
                    await syncRaft.SynchronizeAsync(null);

                // Take(10) caps both the version table and the count that controls delete buttons,
                // so an item with 12 versions shows 10 and the count seen is 10.
                var versions = (await raft.GetRaftItemVersionsAsync(this.ItemType, this.ItemName)).Take(10).ToList();
                // First() throws if the item has no versions at all, so the page cannot render an
                // item with an empty history.
                var itemDetails = versions.First();

                // The box is filled from the first version; whatever is posted back in it is what
                // Save writes, with no validation.
                var txtContents = new AhTextArea() { Value = itemDetails.ReadAllText() };
                txtContents.Attributes["style"] = "width:100%; height:500px";

                this.MainContent.Add(
                    new BreadcrumbBanner
                    {
                        { "Administration", AdministrationOverviewPage.BuildUrl() },
                        { "Rafts", "#" },
                        { "Items", ListRaftItemsPage.BuildUrl(this.RaftId, this.ApplicationId) },
                        $"{itemDetails.ItemName} {itemDetails.ItemType}"
                    },
                    new ContentContainer(
                        new InfoBox
                        {
                            BoxType = InfoBoxType.Warning,
                            Children =
                            {
                                new H2("Caution: Diagnostic Purposes"),
                                new P(
                                    "This page allows you to directly edit the raw contents of a raft item, or permanently delete it. You should use the item-specific pages ",
                                    "whenever possible: the content you save will not be validated, so it may break things unexpectedly."
                                )
                            }
                        },
                        new TwoColumnContainer(
                            left: new TitledContainer(
                                "Item Details",
                                new StyledTable(
                                    new StyledTableRow("Raft:", raft.RaftName),
                                    new StyledTableRow("Application:", this.ApplicationId.Name ?? "(global)"),
                                    new StyledTableRow("Type:", itemDetails.ItemType),
                                    new StyledTableRow("Name:", itemDetails.ItemName),
                                    new StyledTableRow(
                                        "Last modified:",
                                        itemDetails.ModifiedByUser.FormatFriendlyUserActionTime(itemDetails.LastWriteTime.UtcDateTime)
                                    )
                                )
                            ),
                            right: new TitledContainer(
                                "Recent Versions",
                                new StyledTable(
                                    versions.Select(
                                        ver => new StyledTableRow(
                                            new PopupHyperlink(
                                                ViewRaftItemPage.BuildUrl(this.RaftItemId, ver.ItemVersion),
                                                "#" + ver.ItemVersion
                                            ),
                                            ver.ModifiedByUser.FormatFriendlyUserActionTime(ver.LastWriteTime.UtcDateTime),
                                            new SmallDeleteActionButton(ActionHandlerDirective.Create<int?, string>(DeleteVersion, (ver as DatabaseRaftItem2)?.RaftItemId, ver.ItemVersion))
                                            {
                                                // The id is passed only when the version is a
                                                // DatabaseRaftItem2, otherwise null. Hiding the
                                                // button unless at least two versions are listed and
                                                // the raft is a DatabaseRaftRepository2 keeps the
                                                // sole remaining version from being deleted here.
                                                ConfirmationMessage = "Are you sure you want to delete the specific version?",
                                                Visible = versions.Count > 1 && raft is DatabaseRaftRepository2,
                                                RefreshOnClose = true
                                            }
                                        )
                                    )
                                    .ToList()
                                )
                            )
                        ),
                        new TitledContainer("Raw Content", 
                            txtContents,
                            new ActionButtonContainer(
                                new PostBackButtonLink("Delete Raft Item", () =>
                                {
                                    // Deletes the item as a whole, not just the shown version,
                                    // then returns to the list for this raft and application.
                                    RaftItems.DeleteItem(this.RaftItemId);
                                    this.Context.Response.Redirect(ListRaftItemsPage.BuildUrl(this.RaftId, this.ApplicationId));
                                }),
                                new PostBackButtonLink("Save Raw Contents", () => 
                                {
                                    // The posted text replaces the item's contents as is; the
                                    // redirect afterwards means the edit page is not redisplayed.
                                    RaftItems.WriteItem(this.RaftItemId, txtContents.Value);
                                    this.Context.Response.Redirect(ListRaftItemsPage.BuildUrl(this.RaftId, this.ApplicationId));
                                })
                            )
                        )
                    )
                );
            }
        }

        /// <summary>
        /// The version arrives as a string and int.Parse throws FormatException on non-numeric
        /// text; raftItemId is null when the version was not a database item.
        /// </summary>
        [AjaxMethod]
        private static void DeleteVersion(int? raftItemId, string version)
        {
            DB.Rafts_DeleteRaftItemVersion(raftItemId, int.Parse(version));
        }
    }
}
