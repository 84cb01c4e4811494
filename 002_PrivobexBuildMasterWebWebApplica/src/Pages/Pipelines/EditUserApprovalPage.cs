/*
 * A modal form that adds one user approval to a stage's gate in the draft pipeline, or replaces
 * one there. The stage is found by its query-string name in the working pipeline supplied by the
 * base editor page. With an Index, the form loads that approval into the fields and overwrites it
 * on save; without one, the new approval is appended. Saving writes the whole draft back to its
 * temporary file and closes the modal.
 */
using System;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Security;
using static Privobex.AH;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines
{
    [ModalPage(MinimumHeight = 450, MinimumWidth = 650)]
    [SecuredTaskRequired(BuildMasterSecuredTask.EditPipelines)]
    [CanonicalUrl("/pipelines/edit-manual-approval-user")]
    [PageTitle("Create User Approval")]
    internal sealed class EditUserApprovalPage : PipelineEditorPage
    {
        [QueryStringArgument]
        public string StageName { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? Index { get; set; }

        /// <summary>
        /// Leaving index out gives a URL for adding a new approval, and passing one targets that
        /// position in the stage's approval list.
        /// </summary>
        public static string BuildUrl(RaftItemId pipelineId, string stageName, int? index = null)
        {
            return HttpArgumentProvider.BuildUrl<EditUserApprovalPage>(Arg("PipelineId", pipelineId), Arg("StageName", stageName), Arg("Index", index));
        }

        protected override void CreateChildControls()
        {
            var stage = this.WorkingPipeline?.Stages.TryGetStage(this.StageName);
            // If the stage is missing, or the working pipeline failed to load and is null, the
            // modal closes instead of showing a form with nothing to edit.
            if (stage == null)
            {
                this.CloseModalWindow();
                return;
            }

            string principal = null;
            string description = null;
            if (this.Index != null)
            {
                this.Title = "Edit User Approval";
                // Index must be a valid position in the approval list, because the indexer is used
                // directly without a range check.
                var approval = stage.Gate.UserApprovals[this.Index.Value];
                principal = approval.Name;
                description = approval.Description;
            }

            var txtPrincipal = new PrincipalPicker { PrincipalTypeFilter = PrincipalPickerFilter.JustUsers, SelectedPrincipal = principal };
            var txtDescription = new AhTextInput { Placeholder = "e.g. test engineer double-check, SOX executive sign-off, public release notes verified", Value = description };
            var ctlSave = new PostBackButtonLink
            {
                InnerText = "Save",
                Click = () =>
                {
                    var targetStage = this.WorkingPipeline.Stages.TryGetStage(this.StageName);
                    // A blank description falls back to a generated sentence. For example,
                    // choosing user ops1 and leaving the box empty stores "Build must be approved
                    // by ops1 before it is promoted."
                    var newApproval = new UserApproval
                    {
                        Name = txtPrincipal.SelectedPrincipal,
                        Description = CoalesceString(txtDescription.Value, $"Build must be approved by {txtPrincipal.SelectedPrincipal} before it is promoted.")
                    };
                    // The same Index decides between replacing and appending, so an edited
                    // approval keeps its place in the list.
                    if (this.Index != null)
                        targetStage.Gate.UserApprovals[this.Index.Value] = newApproval;
                    else
                        targetStage.Gate.UserApprovals.Add(newApproval);

                    // This persists the entire modified draft, not just this approval, and closes
                    // the modal without refreshing the parent.
                    this.SaveWorkingPipelineAndClose();
                }
            };

            this.MainContent.Add(
                new SlimFormField("User:", txtPrincipal),
                new SlimFormField("Description:", txtDescription),
                new ActionButtonContainer(
                    ctlSave,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
