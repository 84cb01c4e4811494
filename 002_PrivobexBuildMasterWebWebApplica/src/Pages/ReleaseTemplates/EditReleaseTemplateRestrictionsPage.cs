/*
 * Modal form that edits two restriction flags on the working release template. Both checkboxes are
 * worded as permissions, so each shows the inverse of its Restrict flag and is inverted again on
 * save. If there is no working template, the modal closes at once and nothing is rendered. Save
 * writes both flags into the working template and then calls SaveWorkingTemplateAndClose.
 */
using System;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Diagnostics;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Handlers;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.IO;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ReleaseTemplates
{
    [ModalPage]
    [CanonicalUrl("/release-templates/edit/restrictions")]
    [PageTitle("Edit Release Template Details")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageReleaseTemplate)]
    internal sealed class EditReleaseTemplateRestrictionsPage : ReleaseTemplateEditorPageBase
    {
        public static string BuildUrl(ApplicationId applicationId, RaftItemId templateId)
        {
            return BuildMasterSimplePage.BuildUrlBase<EditReleaseTemplateRestrictionsPage>(applicationId, Arg(nameof(TemplateId), templateId));
        }

        protected override void CreateChildControls()
        {
            // Without a working template there is nothing to edit, so the return skips building
            // the form.
            if (this.WorkingTemplate == null)
            {
                this.CloseModalWindow();
                return;
            }

            // Example: RestrictOverridePipeline true shows the box unchecked. Checking it and
            // saving sets the flag to false.
            var chkRestrictOverridePipeline = new AhCheckboxInput("Allow pipeline to be overriden") { Checked = !this.WorkingTemplate.RestrictOverridePipeline };
            var chkAllowVariables = new AhCheckboxInput("Allow all variables to be added") { Checked = !this.WorkingTemplate.RestrictVariables };

            var btnSave = new PostBackButtonLink("Save Details", () =>
            {
                this.WorkingTemplate.RestrictOverridePipeline = !chkRestrictOverridePipeline.Checked;
                // Both flags are assigned on every save, even if only one checkbox changed.
                this.WorkingTemplate.RestrictVariables = !chkAllowVariables.Checked;

                this.SaveWorkingTemplateAndClose();
            });

            // The name is shown read-only from the template id and cannot be edited here.
            this.MainContent.Add(
                new SlimFormField("Name:", this.TemplateId.ItemName),
                new SlimFormField("Pipeline:", chkRestrictOverridePipeline),
                new SlimFormField("Variables:", chkAllowVariables),
                new ActionButtonContainer(
                    btnSave,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
