/*
 * Asks the user to confirm deleting an OtterScript plan. On confirmation it deletes the raft item
 * asynchronously and closes the modal while refreshing the parent page. PlanId comes from the
 * query string, and its application id feeds the application-scoped security shim.
 */
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Security;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;


namespace Privobex.BuildMaster.Web.WebApplication.Pages.Plans
{
    [ModalPage]
    [CanonicalUrl("/plans/delete")]
    [PageTitle("Delete OtterScript")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManagePlans)]
    internal sealed class DeletePlanPage : BuildMasterSimplePage, ISecuredByApplicationShim
    {
        public static string BuildUrl(RaftItemId planId)
        {
            return HttpArgumentProvider.BuildUrl<DeletePlanPage>(
                Arg(nameof(PlanId), planId)
            );
        }
        /// <summary>
        /// The binder reads the id as an OtterScript raft item, so only that item type is
        /// addressed.
        /// </summary>
        [RaftItemIdQueryStringArgument(ItemType = RaftItemType.OtterScript)]
        public RaftItemId PlanId { get; set; }

        int? ISecuredByApplicationShim.ApplicationId => this.PlanId.ApplicationId;

        protected override void CreateChildControls()
        {
            var btn = new PostBackButtonLink
            {
                InnerText = "Delete Plan",
                ClickAsync = async () =>
                {
                    // The deletion is awaited before closing, so the parent refresh happens after
                    // the item is gone.
                    await RaftItems.DeleteItemAsync(this.PlanId);
                    this.CloseModalWindow(refreshParent: true);
                }
            };

            this.MainContent.Add(
                InfoBox.Warning(
                    new P(
                        new B(
                            $"Are you sure you want to delete {this.PlanId.ItemName}?"
                        )
                    ),
                    new P("Deleting a plan will affect pipeline stages that reference it. Are you sure you want to delete this plan?")
                ),
                new ActionButtonContainer(btn, new CloseModalButtonLink())
            );
        }
    }
}
