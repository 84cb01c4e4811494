/*
 * Serves a modal page that creates or edits a group approval on a stage gate, which requires a set
 * number of members of one group to approve. With an Index, the page switches to its edit title
 * and fills the group picker, count and description from the existing entry; otherwise it starts
 * with no group and a count of 1. The Save postback looks the stage up again, builds a new
 * GroupApproval, replaces the entry at Index or appends it, then saves the working pipeline and
 * closes.
 */
using System;
using System.Web;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.WebApplication;
using static Privobex.BuildMaster.Factory;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Extensibility.UserDirectories;
using Privobex.Security;
using Privobex.Serialization;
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
    [Privobex.Web.PageFree.CanonicalUrl("/pipelines/edit-manual-approval-group")]
    [Privobex.Web.PageFree.PageTitle("Create Group Approval")]
    [Privobex.Security.SecuredTaskRequired(BuildMasterSecuredTask.ManagePipelines)]
    internal sealed class EditGroupApprovalPage : PipelineEditorPage
    {
        /// <summary>
        /// A null index produces a create link; a value addresses an entry in the stage gate's
        /// GroupApprovals list.
        /// </summary>
        public static string BuildUrl(RaftItemId pipelineId, string stageName, int? index = null)
        {
            return HttpArgumentProvider.BuildUrl<EditGroupApprovalPage>(
                Arg(nameof(PipelineId), pipelineId),
                Arg(nameof(StageName), stageName),
                Arg(nameof(Index), index)
            );
        }

        [QueryStringArgument]
        public string StageName { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? Index { get; set; }

        protected override void CreateChildControls()
        {
            // A missing working pipeline or an unknown stage closes the modal before any controls
            // are built.
            var stage = this.WorkingPipeline?.Stages.TryGetStage(this.StageName);
            if (stage == null)
            {
                this.CloseModalWindow();
                return;
            }

            string groupName = null;
            string desc = null;
            // Create-mode defaults are no group, no description and one required approval.
            int count = 1;

            if (this.Index != null)
            {
                // Replaces the "Create Group Approval" title from the class attribute when an
                // existing entry is loaded.
                this.Title = "Edit Group Approval";
                var approval = stage.Gate.GroupApprovals[this.Index.Value];
                groupName = approval.Name;
                desc = approval.Description;
                count = approval.Count;
            }

            // The filter limits the picker to groups, so users cannot be chosen here.
            var txtPrincipal = new PrincipalPicker
            {
                PrincipalTypeFilter = PrincipalPickerFilter.Group,
                SelectedPrincipal = groupName
            };
            // The count is held as text, marked required and typed as Integer; it is parsed only
            // on save.
            var txtUserCount = new AhTextInput
            {
                Required = true,
                Type = ValidationType.Integer,
                Value = count.ToString()
            };
            var txtDescription = new AhTextInput
            {
                Placeholder = "e.g. test engineer double-check, SOX executive sign-off, public release notes verified",
                Value = desc
            };

            var saveButton = new PostBackButtonLink
            {
                InnerText = "Save",
                Click = () =>
                {
                    // The stage is fetched again from WorkingPipeline when Save is clicked, rather
                    // than reusing the stage captured during page setup.
                    var stage2 = this.WorkingPipeline.Stages.TryGetStage(this.StageName);
                    var groupApprovals = stage2.Gate.GroupApprovals;
                    var ga = new GroupApproval();
                    ga.Name = txtPrincipal.SelectedPrincipal;
                    // The default sentence is built from the count and group; for example, count 2
                    // and group Testers give "Build must be approved by 2 member(s) of the Testers
                    // group."
                    ga.Description = AH.CoalesceString(txtDescription.Value, "Build must be approved by " + txtUserCount.Value + " member(s) of the " + txtPrincipal.SelectedPrincipal + " group.");
                    // int.Parse throws a FormatException if the text is not a whole number, and an
                    // OverflowException if it is out of Int32 range.
                    ga.Count = int.Parse(txtUserCount.Value);
                    // Editing swaps the whole object at the same index, so the order of the list
                    // is kept.
                    if (this.Index != null)
                        groupApprovals[this.Index.Value] = ga;
                    else
                        groupApprovals.Add(ga);
                    this.SaveWorkingPipelineAndClose();
                    this.CloseModalWindow();
                }
            };

            this.MainContent.Add(
                new SlimFormField("Group:", txtPrincipal),
                new SlimFormField("User approvals required:", txtUserCount),
                new SlimFormField("Description:", txtDescription),
                new ActionButtonContainer(
                    saveButton,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
