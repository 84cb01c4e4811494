/*
 * Shows a modal form that creates or edits one target date of a release, found through the
 * ReleasePage base. An optional ReleaseTargetDateId picks an existing entry from the release's
 * target dates; without a match the form creates a new one. Saving validates the inputs, writes
 * the name with start and end dates, and closes the modal.
 */
using System.Linq;
using System.Web;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using static Privobex.BuildMaster.Data.DB;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Releases
{
    [CanonicalUrl("/releases/edit-target-date")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ReleasesManage_Edit)]
    [ModalPage]
    internal sealed class EditReleaseTargetDatePage : ReleasePage
    {
        [QueryStringArgument(IsOptional = true)]
        public int? ReleaseTargetDateId { get; set; }

        public static string BuildUrl(int releaseId, int? releaseTargetDateId = null)
        {
            return HttpArgumentProvider.BuildUrl<EditReleaseTargetDatePage>(
                Arg("ReleaseId", releaseId),
                Arg("ReleaseTargetDateId", releaseTargetDateId)
            );
        }
        protected override void CreateChildControls()
        {
            var release = this.ReleaseModel.Release;
            // Unlike an empty page, a missing release here produces a 404 response.
            if (release == null)
                throw new HttpException(404, "Release not found.");

            // The search only covers this release's dates, so a null id, or an id belonging to
            // another release, puts the page into create mode.
            var target = Releases_GetReleaseTargetDates(release.Release_Id).FirstOrDefault(t => t.ReleaseTargetDate_Id == this.ReleaseTargetDateId);
            this.Title = (target == null ? "Create" : "Edit") + " Release Target Date";

            var txtName = new AhTextInput
            {
                Required = true,
                MaxLength = 50,
                Value = target?.Target_Name
            };
            var txtStart = new AhDateInput
            {
                Required = true,
                Value = target?.Start_Date
            };
            var txtEnd = new AhDateInput
            {
                Placeholder = "Same as start date",
                Value = target?.Start_Date == target?.End_Date ? null : target?.End_Date
            };

            var save = new PostBackButtonLink
            {
                InnerText = "Save Target Date",
                Click = () =>
                {
                    // Enforces the Required and MaxLength rules on the name and start inputs
                    // before anything is written.
                    if (!this.IsValid)
                        return;

                    // The end date falls back to the start date when it is blank or earlier. For
                    // example, start day 10 and end day 8 is saved with end day 10. A null target
                    // id creates a new entry rather than updating one.
                    Releases_CreateOrUpdateReleaseTargetDate(release.Release_Id, txtName.Value, txtStart.Value, txtEnd.Value == null || txtEnd.Value < txtStart.Value ? txtStart.Value : txtEnd.Value, target?.ReleaseTargetDate_Id);
                    this.CloseModalWindow();
                }
            };

            this.MainContent.Add(
                new SlimFormField("Target name:", txtName),
                new SlimFormField("Start date:", txtStart),
                new SlimFormField("End date:", txtEnd),
                new ActionButtonContainer(
                    save,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
