/*
 * Modal for editing the pipeline and description of an existing release template. It works on
 * WorkingTemplate from the editor base class. It looks up the template's pipeline name through
 * PipelineCache to find the id the picker should preselect. On save, it writes the selected
 * pipeline and the trimmed description back, then calls SaveWorkingTemplateAndClose. It also
 * offers a button to the separate delete confirmation page.
 */
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Web.Controls;
using Privobex.Web.PageFree;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Security;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ReleaseTemplates
{
    [ModalPage]
    [CanonicalUrl("/release-templates/edit/details")]
    [PageTitle("Edit Release Template Details")]
    [SecuredTaskRequired(Privobex.Security.BuildMasterSecuredTask.ManageReleaseTemplates)]
    internal sealed class EditReleaseTemplateDetailsPage : ReleaseTemplateEditorPageBase
    {
        public static string BuildUrl(ApplicationId applicationId, RaftItemId templateId)
        {
            return BuildMasterSimplePage.BuildUrlBase<EditReleaseTemplateDetailsPage>(applicationId, Arg("TemplateId", templateId));
        }

        protected override void CreateChildControls()
        {
            if (this.WorkingTemplate == null)
            {
                this.CloseModalWindow();
                return;
            }

            // The template stores its pipeline by name, but the picker needs the pipeline id, so
            // the pipeline is resolved within the template's own application.
            var pipelineData = PipelineCache.GetPipeline(this.TemplateId.ApplicationId, this.WorkingTemplate.Pipeline);

            var ddlPipeline = new PipelinePicker(this.TemplateId.ApplicationId, pipelineData.PipelineId);
            var txtDescription = new AhTextArea { Rows = 5, Value = this.WorkingTemplate.Description };

            var btnSave = new PostBackButtonLink(
                "Save Details",
                () =>
                {
                    this.WorkingTemplate.Pipeline = ddlPipeline.SelectedValue;
                    // A description that is empty or only whitespace is stored as null, so "   "
                    // becomes "" and then null.
                    this.WorkingTemplate.Description = AH.NullIf(txtDescription.Value.Trim(), string.Empty);

                    this.SaveWorkingTemplateAndClose();
                }
            );

            this.MainContent.Add(
                new SlimFormField("Name:", this.TemplateId.ItemName),
                new SlimFormField("Pipeline:", ddlPipeline),
                new SlimFormField("Description:", txtDescription),
                new ActionButtonContainer(
                   new LeftAlignedButtonContainer(
                        new ButtonLink(DeleteReleaseTemplatePage.BuildUrl(this.TemplateId), "Delete Release Template") { Color = ButtonColor.Error }
                   ),
                    btnSave,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
