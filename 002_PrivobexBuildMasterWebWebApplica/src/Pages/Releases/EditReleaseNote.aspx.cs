/*
 * Serves as both the create and the edit modal for a release note. A positive SequenceNumber
 * selects edit mode, which loads the existing note to pre-fill the build choice and the text.
 * Otherwise the build list is pre-selected from the BuildId argument. The build list offers a
 * "(none)" entry plus the release's builds, ordered by status name and then by build sequence. On
 * save the page must be valid; the note text, the parsed build id and the sequence number then go
 * to a single create-or-update database call, after which the modal closes.
 */
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Releases
{
    [CanonicalUrl("/releases/edit-note")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Releases_ManageReleaseNotes)]
    [ModalPage]
    internal sealed class EditReleaseNotePage : ReleasePage
    {
        [QueryStringArgument(IsOptional = true)]
        public int BuildId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? SequenceNumber { get; set; }

        public static string BuildUrl(int releaseId, int? buildId = null, int? sequenceNumber = null) => HttpArgumentProvider.BuildUrl<EditReleaseNotePage>(Arg("ReleaseId", releaseId), Arg("BuildId", buildId), Arg("SequenceNumber", sequenceNumber));

        protected override void CreateChildControls()
        {
            // A null SequenceNumber compares false against 0, so a missing argument, zero and
            // negative values all mean create; the nullable value is still passed unchanged to the
            // save call.
            bool edit = this.SequenceNumber > 0;
            this.Title = (edit ? "Edit" : "Create") + " Note";

            var release = this.ReleaseModel.Release;

            var ddlBuild = new SelectList();
            // The "(none)" entry carries an empty value, and that value is what gets parsed as the
            // build id when no build is chosen.
            ddlBuild.Items.Add(new SelectListItem("(none)", string.Empty));
            ddlBuild.Items.AddRange(
                from b in DB.Builds_GetBuilds(release.Application_Id, release.Release_Number).OrderBy(b => b.BuildStatus_Name).ThenBy(b => b.Build_Sequence)
                select new SelectListItem(b.Build_Number, b.Build_Id.ToString(), false, b.BuildStatus_Name)
            );

            var txtNotes = new AhTextArea
            {
                Rows = 8,
                Required = true
            };

            if (edit)
            {
                var rn = DB.Releases_GetReleaseNote(release.Release_Id, this.SequenceNumber);
                // The saved build shows as selected only when its id string equals the value of
                // one of the list items.
                ddlBuild.SelectedValue = rn.Build_Id.ToString();
                txtNotes.Value = rn.Notes_Text;
            }
            else
            {
                ddlBuild.SelectedValue = this.BuildId.ToString();
            }

            var btnSave = new PostBackButtonLink
            {
                InnerText = "Save Note",
                Click = () =>
                {
                    // Without this check, an invalid form would still be written to the database.
                    if (!this.IsValid)
                    {
                        return;
                    }

                    DB.Releases_CreateOrUpdateReleaseNote(release.Release_Id, txtNotes.Value, Privobex.AH.ParseInt(ddlBuild.SelectedValue), this.SequenceNumber);
                    this.CloseModalWindow(false);
                }
            };

            this.MainContent.Add(
                new SlimFormField("Release:", new LiteralHtml(release.Release_Name, true)),
                new SlimFormField("Build:", ddlBuild),
                new SlimFormField("Notes:", txtNotes),
                new ActionButtonContainer(btnSave, new CloseModalButtonLink())
            );
        }
    }
}
