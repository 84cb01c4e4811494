/*
 * Serves a modal page that edits a manual approval, stored either in the stage gate's
 * UserApprovals list or in its GroupApprovals list. Index together with the Group flag locates an
 * existing entry and fills the form from it. A dropdown picks "any user" (stored as an approval by
 * the everyone group), a specific user, or a group. On save, each branch builds the matching
 * object and hands it to the local replacer, which updates in place or moves the entry between the
 * two lists. A small jQuery script shows only the picker that fits the chosen type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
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
    [Privobex.Web.PageFree.CanonicalUrl("/pipelines/edit-manual-approval")]
    [Privobex.Web.PageFree.PageTitle("Create User Approval")]
    [Privobex.Security.SecuredTaskRequired(BuildMasterSecuredTask.ManagePipelines)]
    internal sealed class EditManualApprovalPage : PipelineEditorPage
    {
        /// <summary>
        /// group tells which list index points into: false (the default) means UserApprovals, true
        /// means GroupApprovals.
        /// </summary>
        public static string BuildUrl(RaftItemId pipelineId, string stageName, int? index = null, bool group = false)
        {
            return HttpArgumentProvider.BuildUrl<EditManualApprovalPage>(
                Arg(nameof(PipelineId), pipelineId),
                Arg(nameof(StageName), stageName),
                Arg(nameof(Index), index),
                Arg(nameof(Group), group)
            );
        }

        [QueryStringArgument]
        public string StageName { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? Index { get; set; }
        /// <summary>
        /// When the flag is absent from the query string it stays false, so Index is read as a
        /// UserApprovals position.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public bool Group { get; set; }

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

            string users = null;
            string desc = null;
            UserApproval userApproval = null;
            GroupApproval groupApproval = null;

            // In create mode, userApproval and groupApproval both stay null, so no dropdown item
            // is marked as selected.
            if (this.Index != null)
            {
                this.Title = "Edit Manual Approval";
                if (this.Group)
                {
                    groupApproval = stage.Gate.GroupApprovals[this.Index.Value];
                    users = groupApproval.Name;
                    desc = groupApproval.Description;
                }
                else
                {
                    userApproval = stage.Gate.UserApprovals[this.Index.Value];
                    users = userApproval.Name;
                    desc = userApproval.Description;
                }
            }

            // The loaded entry decides the preselection. A group approval for the everyone group
            // selects "any", a user approval selects "user", and any other group selects "group".
            // The ID "ddlType" is what the script below looks up.
            var ddlType = new SelectList(new SelectListItem[]
            {
                    new SelectListItem("Any user", "any", (groupApproval?.Name == (string)UserDirectory.EveryoneGroup.Name)),
                    new SelectListItem("Specific user...", "user", (userApproval != null)),
                    new SelectListItem("Member of group...", "group", (groupApproval != null && groupApproval.Name != (string)UserDirectory.EveryoneGroup.Name))
            }) { ID = "ddlType" };

            // The same loaded name is given to both pickers; the one that matches the loaded type
            // is the one the script leaves visible.
            var txtUsers = new PrincipalPicker
            {
                PrincipalTypeFilter = PrincipalPickerFilter.User,
                SelectedPrincipal = users
            };
            var txtGroups = new PrincipalPicker
            {
                PrincipalTypeFilter = PrincipalPickerFilter.Group,
                SelectedPrincipal = users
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
                    // The stage is re-fetched at click time, and every list change below goes
                    // through stage2.
                    var stage2 = this.WorkingPipeline.Stages.TryGetStage(this.StageName);

                    // "any" becomes an approval by the everyone group with Count fixed at 1,
                    // stored in GroupApprovals.
                    if (ddlType.SelectedValue == "any")
                    {
                        replacer(
                            stage2.Gate.GroupApprovals,
                            new GroupApproval
                            {
                                Name = UserDirectory.EveryoneGroup.Name,
                                Description = AH.CoalesceString(txtDescription.Value, "Build must be approved by " + txtUsers.SelectedPrincipal + " before it is promoted."),
                                Count = 1
                            }
                        );
                    }
                    else if (ddlType.SelectedValue == "group")
                    {
                        // A chosen group is stored with Count 1, so one member's approval is
                        // enough.
                        replacer(
                            stage2.Gate.GroupApprovals,
                            new GroupApproval
                            {
                                Name = txtGroups.SelectedPrincipal,
                                Description = AH.CoalesceString(txtDescription.Value, "Build must be approved by " + txtGroups.SelectedPrincipal + " before it is promoted."),
                                Count = 1
                            }
                        );
                    }
                    else
                    {
                        replacer(
                            stage2.Gate.UserApprovals,
                            new UserApproval
                            {
                                Name = txtUsers.SelectedPrincipal,
                                Description = AH.CoalesceString(txtDescription.Value, "Build must be approved by " + txtUsers.SelectedPrincipal + " before it is promoted.")
                            }
                        );
                    }

                    // Shared by all three branches so editing within the same list replaces at Index,
                    // keeping order, editing into the other list moves the entry, while creating appends.
                    void replacer<T>(IList<T> list, T newItem)
                    {
                        // original is the list that Index referred to when the page loaded. It is
                        // typed as non-generic IList because T differs between the two call sites.
                        var original = this.Group ? (IList)stage2.Gate.GroupApprovals : (IList)stage2.Gate.UserApprovals;
                        // For example, take Group=false and Index=2 with the type switched to
                        // group. list is GroupApprovals, which is not original, so
                        // UserApprovals.RemoveAt(2) runs and the new item is appended to
                        // GroupApprovals.
                        if (this.Index != null && ReferenceEquals(list, original)) list[this.Index.Value] = newItem;
                        else
                        {
                            if (this.Index != null) original.RemoveAt(this.Index.Value);
                            list.Add(newItem);
                        }
                    }

                    this.SaveWorkingPipelineAndClose();
                }
            };

            this.MainContent.Add(
                new SlimFormField("Approval type:", ddlType),
                new SlimFormField("User:", txtUsers) { ID = "divUsers" },
                new SlimFormField("Group:", txtGroups) { ID = "divGroup" },
                new RenderJQueryDocReadyDelegator(w =>
                {
                    // Shows divUsers only for 'user' and divGroup only for 'group', so "any" hides
                    // both. The trailing .change() runs the handler once on load, so the first
                    // view matches the preselection.
                    w.Write(@"
$('#ddlType').change(function(){ $('#divUsers').toggle($(this).val() == 'user'); $('#divGroup').toggle($(this).val() == 'group'); }).change();
");
                }),
                new SlimFormField("Description:", txtDescription),
                new ActionButtonContainer(
                    saveButton,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
