/*
 * Shows a modal confirmation for deleting the raft named by the RaftId query argument, and deletes
 * it when the user confirms. If no raft is created for that id, the modal closes at once. The
 * notes shown depend on the raft: an extra one when its name equals the default raft name ignoring
 * case, a contents warning when it is database-backed, and its repository path when it is
 * directory-backed. Confirming deletes the raft record and closes the modal; Cancel only closes
 * it.
 */
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.RaftRepositories;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Controls;
using Privobex.Extensions.RaftRepositories;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Rafts
{
    [PageTitle("Delete Raft")]
    [CanonicalUrl("/administration/rafts/delete")]
    [ModalPage(MinimumHeight = 350)]
    [SecuredTaskRequired(BuildMasterSecuredTask.AdministrationEdit)]
    internal sealed class DeleteRaftPage : BuildMasterSimplePage
    {
        [IdQueryStringArgument]
        public RaftId RaftId { get; set; }

        public static string BuildUrl(RaftId raftId)
        {
            return Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<DeleteRaftPage>(Arg("RaftId", raftId));
        }

        protected override async Task CreateChildControlsAsync()
        {
            // The raft object is only read here, for its name and type, to choose which warnings
            // to show.
            using (var raft = await Factory.CreateRaftAsync(this.RaftId))
            {
                // No raft for this id leaves nothing to confirm, so the modal is closed before any
                // content is added.
                if (raft == null)
                {
                    this.CloseModalWindow();
                    return;
                }

                // Each warning box below is always created; its Visible flag decides whether it is
                // shown for this raft.
                this.MainContent.Add(
                    InfoBox.Info(
                        new P(new B("Are you sure you want to delete this raft?")),
                        new P(
                            "Deleting the ", new B(raft.RaftName) ," raft cannot be undone, and may cause errors in your jobs or plans."
                        ),
                        new P(
                            "Because is the ", new I("Default"), " raft, all operations and jobs that don't explicitly reference a raft will need to."
                        )
                        { Visible = RaftRepository2.DefaultName.Equals(raft.RaftName, System.StringComparison.OrdinalIgnoreCase) }
                    ),
                    new InfoBox("Because this raft is stored in BuildMaster's database, the contents will also be permanently deleted.")
                        { BoxType = InfoBoxType.Warning, Visible = raft is DatabaseRaftRepository2 },
                    new InfoBox(
                        "Deleting the raft will not remove the raft's contents from disk: ",
                        (raft as DirectoryRaftRepository2)?.RepositoryPath ?? ""
                    )
                    { BoxType = InfoBoxType.Warning, Visible = raft is DirectoryRaftRepository2 },
                    new ActionButtonContainer(
                        new PostBackButtonLink("Delete Raft", () =>
                        {
                            // Uses the page's RaftId rather than the raft object, so the callback
                            // does not depend on the repository instance created above.
                            DB.Rafts_DeleteRaft(this.RaftId);
                            this.CloseModalWindow();
                        }),
                        new CloseModalButtonLink()
                        {
                            InnerText = "Cancel"
                        }
                    )
                );
            }
        }
    }
}
