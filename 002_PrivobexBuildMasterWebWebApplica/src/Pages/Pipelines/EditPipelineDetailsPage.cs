/*
 * Serves a modal page for pipeline-level settings: description, color, active flag, stage-order
 * enforcement and three post-deployment options. Every control is filled from WorkingPipeline when
 * the page is built. The pipeline is not changed until the Save postback, which copies all the
 * values back at once and then saves and closes. Renaming and deleting are not done here; the page
 * links to their own pages instead.
 */
using System;
using System.Web;
using static Privobex.BuildMaster.Factory;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines
{
    [Privobex.Web.PageFree.ModalPage(MinimumWidth = 650, MinimumHeight = 450)]
    [Privobex.Web.PageFree.CanonicalUrl("/pipelines/edit-details")]
    [Privobex.Web.PageFree.PageTitle("Edit Pipeline Details")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManagePipelines)]
    internal sealed class EditPipelineDetailsPage : PipelineEditorPage
    {
        /// <summary>
        /// Only the pipeline id is needed, since the page edits pipeline-wide properties and not a
        /// stage.
        /// </summary>
        public static string BuildUrl(RaftItemId pipelineId)
        {
            return HttpArgumentProvider.BuildUrl<EditPipelineDetailsPage>(Arg(nameof(PipelineId), pipelineId));
        }

        protected override void CreateChildControls()
        {
            // Without a working pipeline there is nothing to show, so the modal is closed.
            if (this.WorkingPipeline == null)
            {
                this.CloseModalWindow();
                return;
            }

            var txtDescription = new AhTextArea
            {
                Rows = 5,
                Value = this.WorkingPipeline.Description
            };
            var txtColor = new ColorPicker
            {
                Width = 200,
                Color = this.WorkingPipeline.Color
            };
            // Each checkbox is filled from the matching pipeline property, and on save its Checked
            // state is written back to that same property.
            var chkActive = new AhCheckboxInput
            {
                LabelText = "This pipeline is active, i.e. allowed to be assigned to releases",
                Checked = this.WorkingPipeline.Active
            };
            var chkEnforceStageSequence = new AhCheckboxInput
            {
                LabelText = "Enforce pipeline stage order for deployments",
                Checked = this.WorkingPipeline.EnforceStageSequence
            };
            var chkCancelReleases = new AhCheckboxInput
            {
                LabelText = "Cancel earlier (lower-sequenced) releases that are still active and have not yet been deployed.",
                Checked = this.WorkingPipeline.PostDeploymentOptions.CancelReleases
            };
            var chkCreateRelease = new AhCheckboxInput
            {
                LabelText = "Create a new release by incrementing the final part after a release has been deployed.",
                Checked = this.WorkingPipeline.PostDeploymentOptions.CreateRelease
            };
            var chkDeployRelease = new AhCheckboxInput
            {
                LabelText = "Mark the release and build as deployed once it reaches the final stage.",
                Checked = this.WorkingPipeline.PostDeploymentOptions.DeployRelease
            };

            var saveButton = new PostBackButtonLink
            {
                InnerText = "Save Details",
                Click = () =>
                {
                    // An empty color is stored as null rather than as an empty string.
                    this.WorkingPipeline.Color = !string.IsNullOrEmpty(txtColor.Color) ? txtColor.Color : null;
                    // The description is trimmed first, so input of only spaces becomes "" and
                    // NullIf then turns it into null.
                    this.WorkingPipeline.Description = AH.NullIf(txtDescription.Value.Trim(), string.Empty);
                    this.WorkingPipeline.EnforceStageSequence = chkEnforceStageSequence.Checked;
                    this.WorkingPipeline.PostDeploymentOptions.CancelReleases = chkCancelReleases.Checked;
                    this.WorkingPipeline.PostDeploymentOptions.CreateRelease = chkCreateRelease.Checked;
                    this.WorkingPipeline.PostDeploymentOptions.DeployRelease = chkDeployRelease.Checked;
                    this.WorkingPipeline.Active = chkActive.Checked;
                    // Persists every assignment above in one save, after which the modal closes.
                    this.SaveWorkingPipelineAndClose();
                }
            };

            // The name is shown read-only here, with a link to the rename page for changing it.
            this.MainContent.Add(
                new SlimFormField("Name:", this.WorkingPipeline.Name, new A(RenamePipelinePage.BuildUrl(this.PipelineId), "[rename]")),
                new SlimFormField("Description:", txtDescription),
                new SlimFormField("Color:", txtColor),
                new SlimFormField("Deployment eligibility:", chkEnforceStageSequence),
                new SlimFormField("Post-deployment options:",
                    new Div(chkCancelReleases),
                    new Div(chkCreateRelease),
                    new Div(chkDeployRelease)
                ),
                new SlimFormField("Active:", chkActive),
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new ButtonLink(DeletePipelinePage.BuildUrl(this.PipelineId), "Delete Pipeline") { Class = "button solid red extra-margin", Visible = (this.PipelineId != null) }
                    ),
                    saveButton,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
