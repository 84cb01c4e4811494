/*
 * Removes one named stage from the working pipeline after the user confirms. The stage is looked
 * up by the StageName query argument. If either the working pipeline or the stage is missing, the
 * modal closes without rendering. The removal changes the in-memory working pipeline, and
 * SaveWorkingPipelineAndClose then stores it and closes the modal.
 */
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Security;
using Privobex.Documentation;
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
    /// <summary>
    /// Page to delete a stage.
    /// </summary>
    [ModalPage(MinimumWidth = 600, MinimumHeight = 400)]
    [CanonicalUrl("/pipelines/delete-stage")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManagePipelines)]
    internal sealed class DeleteStagePage : PipelineEditorPage
    {
        /// <summary>
        /// Carries the pipeline id for the base page and the stage name to remove.
        /// </summary>
        public static string BuildUrl( RaftItemId pipelineId, string stageName = null)
        {
            return HttpArgumentProvider.BuildUrl<DeleteStagePage>(
                Arg(nameof(PipelineId), pipelineId),
                Arg(nameof(StageName), stageName)
            );
        }

        [QueryStringArgument]
        public string StageName { get; set; }

        protected override void CreateChildControls()
        {
            // The null-conditional makes stage null when there is no working pipeline, so one
            // check covers both cases.
            var stage = this.WorkingPipeline?.Stages.TryGetStage(this.StageName);
            if (stage == null)
            {
                this.CloseModalWindow();
                return;
            }

            this.Title = "Delete " + this.WorkingPipeline.Name + " Pipeline " + stage.Name + " Stage";

            var btnDelete = new PostBackButtonLink("Delete Stage", action: () =>
            {
                // Removes the same stage object found at render time; the change is kept only
                // through the save call that follows.
                this.WorkingPipeline.Stages.Remove(stage);
                this.SaveWorkingPipelineAndClose();
            })
            {
                Class = "button solid red"
            };

            this.MainContent.Add(
                InfoBox.Warning(
                    new P("Deleting a pipeline stage may cause deployment failures, are you sure you want to delete the " + stage.Name + " stage?")
                ),
                new ActionButtonContainer(btnDelete, new CloseModalButtonLink { InnerText = "Cancel" })
            );
        }
    }
}
