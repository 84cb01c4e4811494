/*
 * Shows a modal that confirms deleting one release note, identified by the inherited release id
 * and the SequenceNumber query argument. Nothing is deleted on first render. Only the confirm
 * button's postback calls the database delete with both values and then closes the modal, passing
 * false; the second button closes it with no change.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Releases
{
    [CanonicalUrl("/releases/delete-note")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Releases_ManageReleaseNotes)]
    [PageTitle("Delete Note")]
    [ModalPage]
    internal sealed class DeleteReleaseNotePage : ReleasePage
    {
        /// <summary>
        /// This argument is not marked optional, unlike the optional arguments on the other release
        /// pages; BuildUrl always supplies it.
        /// </summary>
        [QueryStringArgument]
        public int SequenceNumber { get; set; }

        public static string BuildUrl(int releaseId, int sequenceNumber) => HttpArgumentProvider.BuildUrl<DeleteReleaseNotePage>(Arg("ReleaseId", releaseId), Arg("SequenceNumber", sequenceNumber));

        protected override void CreateChildControls()
        {
            var btnDelete = new PostBackButtonLink
            {
                InnerText = "Yes, delete note",
                Click = () =>
                {
                    DB.Releases_DeleteReleaseNote(this.ReleaseId, this.SequenceNumber);
                    this.CloseModalWindow(false);
                }
            };

            this.MainContent.Add(
                new InfoBox(
                    InfoBoxType.Question,
                    new P("Are you sure you want to delete this note?")
                ),
                new ActionButtonContainer(btnDelete, new CloseModalButtonLink())
            );
        }
    }
}
