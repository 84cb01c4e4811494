/*
 * Builds a modal form that creates a new stage or edits an existing one on the pipeline held by
 * the base editor page. The stage is looked up from the StageName query argument, and the form
 * fields are pre-filled from it. The Save postback writes the field values back into that stage
 * object. A new stage is appended and then moved if a position was chosen, while an existing stage
 * is moved only when its position changed. Finally the working pipeline is saved and the modal
 * closes.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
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
    [CanonicalUrl("/pipelines/edit-stage")]
    [ModalPage(MinimumWidth = 650, MinimumHeight = 450)]
    [SecuredTaskRequired(BuildMasterSecuredTask.EditDeploymentPipelines | BuildMasterSecuredTask.ApproveDeployments | BuildMasterSecuredTask.ManageApplications)]
    internal sealed class EditStagePage : PipelineEditorPage
    {
        public static string BuildUrl(RaftItemId pipelineId, string stageName = null) => HttpArgumentProvider.BuildUrl<EditStagePage>(Arg("PipelineId", pipelineId), Arg("StageName", stageName));

        [QueryStringArgument(IsOptional = true)]
        public string StageName { get; set; }

        protected override void CreateChildControls()
        {
            // Without a working pipeline there is nothing to edit, so the modal closes before any
            // controls are built.
            if (this.WorkingPipeline == null)
            {
                this.CloseModalWindow(true);
                return;
            }

            // When StageName is absent or matches no stage, stage is null and the page works in
            // create mode.
            var stage = this.WorkingPipeline.Stages.TryGetStage(this.StageName);

            // Null index marks a new stage, and the Save action uses it to choose between
            // appending and moving.
            var index = stage == null ? (int?)null : this.WorkingPipeline.Stages.IndexOf(stage);

            this.Title = (stage == null ? "Create" : "Edit") + " Pipeline Stage";

            var txtName = new AhTextInput { Value = stage?.Name, Required = true };
            var txtDescription = new AhTextArea { Value = stage?.Description, Rows = 5 };
            var chkAutoPromote = new AhCheckboxInput
            {
                Checked = stage?.AutoPromote == true,
                LabelText = "Automatically schedule deployment to the next stage when a build enters this stage"
            };
            // The option values are lowercase "true"/"false", which bool.TryParse reads back
            // case-insensitively on save.
            var ddlAllowMultipleActiveBuilds = new SelectList(
                new SelectListItem("No (reject earlier builds when a new build enters this stage)", bool.FalseString.ToLower(), stage?.AllowMultipleActiveBuilds == false),
                new SelectListItem("Yes", bool.TrueString.ToLower(), stage?.AllowMultipleActiveBuilds == true)
            );
            var ddlTargetExecutionMode = new SelectList(
                new SelectListItem("Parallel - execute all targets at the same time", TargetExecutionMode.Parallel.ToString(), stage?.TargetExecutionMode == TargetExecutionMode.Parallel),
                new SelectListItem("Sequential - execute targets in order", TargetExecutionMode.Sequential.ToString(), stage?.TargetExecutionMode == TargetExecutionMode.Sequential)
            );
            // Each option's value is the stage's zero-based position, and the stage being edited
            // is preselected, e.g. "2 - Production" with value "2".
            var ddlSequence = new SelectList(
                this.WorkingPipeline.Stages.Select((s, i) => new SelectListItem(i + " - " + s.Name, i.ToString(), i == index))
            );

            // The empty value is chosen for a new stage, so AH.ParseInt falls back to the stage
            // count and the stage stays at the end.
            if (stage == null)
                ddlSequence.Items.Add(new SelectListItem("Final stage", "", true));

            var btnSave = new PostBackButtonLink(
                "Save Stage",
                action: () =>
                {
                    // If parsing fails, executionMode keeps the default TargetExecutionMode value.
                    Enum.TryParse(ddlTargetExecutionMode.SelectedValue, out TargetExecutionMode executionMode);

                    // The closure captures stage, so in create mode a fresh PipelineStage is built
                    // only when Save runs.
                    if (stage == null)
                        stage = new PipelineStage();

                    stage.Name = txtName.Value;
                    stage.Description = txtDescription.Value;
                    stage.AutoPromote = chkAutoPromote.Checked;
                    // A value that does not parse as a bool stores null instead of false.
                    stage.AllowMultipleActiveBuilds = bool.TryParse(ddlAllowMultipleActiveBuilds.SelectedValue, out bool b) ? b : (bool?)null;
                    stage.TargetExecutionMode = executionMode;

                    if (index == null)
                    {
                        this.WorkingPipeline.Stages.Add(stage);

                        // Example: with 3 stages, appending makes the count 4. Choosing "1" gives
                        // 1 < 4, so the stage moves to position 1. Choosing "Final stage" gives 4,
                        // so it stays last.
                        int sequence = AH.ParseInt(ddlSequence.SelectedValue) ?? this.WorkingPipeline.Stages.Count;
                        if (sequence < this.WorkingPipeline.Stages.Count)
                        {
                            this.WorkingPipeline.ResequenceStage(stage, sequence);
                        }
                    }
                    else
                    {
                        int sequencePos = AH.ParseInt(ddlSequence.SelectedValue) ?? this.WorkingPipeline.Stages.Count;

                        // Resequencing runs only when the chosen position differs from where the
                        // stage already is.
                        if (index != sequencePos)
                        {
                            this.WorkingPipeline.ResequenceStage(stage, sequencePos);
                        }
                    }

                    this.SaveWorkingPipelineAndClose();
                }
            );

            // The position field is hidden when the pipeline has no stages, since there is nothing
            // to order against.
            this.MainContent.Add(
                new SlimFormField("Name:", txtName),
                new SlimFormField("Description:", txtDescription),
                new SlimFormField("Pipeline position:", ddlSequence)
                {
                    HelpText = "Changing this value will move the pipeline stage to a new position in the pipeline.",
                    Visible = (this.WorkingPipeline.Stages.Count > 0)
                },
                new SlimFormField("Auto-deploy:", chkAutoPromote),
                new SlimFormField("Multiple active builds:", ddlAllowMultipleActiveBuilds),
                new SlimFormField("Execution mode:", ddlTargetExecutionMode),
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new ButtonLink(stage != null ? DeleteStagePage.BuildUrl(this.PipelineId, this.StageName) : "#", "Delete Stage")
                        {
                            Class = "button solid red extra-margin",
                            Visible = stage != null
                        }
                    ),
                    btnSave,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
