/*
 * Shows a build's manual approval requirements for one pipeline stage, with the approvals already
 * received, and handles "add" and "delete" events for them. The constructor builds the list once
 * from model.GetManualApprovalStatus and adds a hidden input for the index of the requirement
 * chosen on the client. On post, SetValues stores the posted index in that input, and
 * ProcessEventAsync reads it back when handling "add". The ManualApprovalChecklist jQuery plugin
 * is invoked on the container div, whose ID is exposed through IMandatoryClientIdPolicyContainer.
 * Both events end by running the "Scheduled Promotion Dispatcher" executer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Web.WebApplication;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Builds
{
    public sealed class ManualApprovalChecklist : SimplePageControl, ISimpleEventProcesser, ISimplePostControl, IMandatoryClientIdPolicyContainer
    {
        private readonly Div divContainer;
        /// <summary>
        /// Hidden input holding the index of the requirement being approved; its name is the
        /// ISimplePostControl key and its value is set by SetValues.
        /// </summary>
        private readonly Element hdnSelectedIndex;
        private readonly Ul ulItems;
        private readonly BuildModel model;
        private readonly PipelineStage stage;
        /// <summary>
        /// Computed once in the constructor. It is used both to show delete buttons and to recheck
        /// a delete request on the server.
        /// </summary>
        private readonly bool canManage;

        protected override IEnumerable<Privobex.Web.ClientResources.ClientResource> GetClientResources()
        {
            yield return this.GetSideBySideStyleSheetResource();
            // The dark-mode stylesheet is added on top of the regular one only when the user's
            // configuration asks for dark mode.
            if (BuildMaster.Users.UserConfig.DarkMode)
                yield return this.GetSideBySideDarkModeStyleSheetResource();
            yield return this.GetSideBySideJavaScriptResource();
        }

        public ManualApprovalChecklist(BuildModel model, PipelineStage stage)
        {
            this.model = model;
            this.stage = stage;

            this.canManage = WebUserContext.CanPerformTask(BuildMasterSecuredTask.ManageManualApprovals, this.model.Build.Application_Id, null);

            this.hdnSelectedIndex = new Element("input");
            this.hdnSelectedIndex.Attributes["type"] = "hidden";

            // The list shows only when the stage gate has manual approvals; otherwise the "none
            // configured" paragraph inside the container is shown instead.
            this.ulItems = new Ul() { Visible = stage.Gate.HasManualApprovals };
            CreateItems();

            this.divContainer = new Div(ulItems, new P("No manual approvals are configured for this stage.") { Visible = !stage.Gate.HasManualApprovals }, hdnSelectedIndex) { Class = "manual-approval-checklist" };

            this.Controls.Add(this.divContainer,
                new JQueryInvocation(this.divContainer, "ManualApprovalChecklist")
            );
        }

        /// <summary>
        /// One list item per requirement, in the order GetManualApprovalStatus returns them; "add"
        /// looks up the posted index in a fresh call with the same arguments.
        /// </summary>
        private void CreateItems()
        {
            foreach (var approvalStatus in this.model.GetManualApprovalStatus(this.stage))
            {
                var iconSpan = new Span { Class = "icon" };
                // A met requirement is marked approved even if the user could approve it again;
                // can-approve is set only for unmet ones the current user may approve.
                if (approvalStatus.IsMet)
                    iconSpan.Classes.Add("approved");
                else if (approvalStatus.CanApprove(UserContext.Current.UserInfo))
                    iconSpan.Classes.Add("can-approve");

                var txt = new AhTextInput { Placeholder = "approval comments (optional)" };

                var divs = approvalStatus.ApprovalsReceived.Select(
                    received =>
                    {
                        // The approval id is exposed as data-id; the delete handler matches its
                        // event argument against Approval_Id.
                        var deleteDiv = new Div { Class = "delete" };
                        deleteDiv.Attributes.Add("data-id", received.Approval_Id.ToString());
                        // Shown to users who may manage approvals or to the user who gave the
                        // approval; ProcessEventAsync applies the same rule before deleting.
                        deleteDiv.Visible = this.canManage || string.Equals(received.User_Name, UserContext.Current.UserInfo.Name);
                        return new Div(
                            deleteDiv,
                            new Div("approved by ", new Span(received.User_Name) { Class = "username" }, " on ", new Span(WUtil.FormatUtcDateTime(received.Received_Date, DateTimeFormat.Full)) { Class = "approvaltime" }) { Class = "description" },
                            new Div(received.Comments_Text) { Class = "comments" }
                        )
                        { Class = "approval" };
                    }
                    );

                this.ulItems.Controls.Add(
                    new Li(
                        iconSpan,
                        approvalStatus.RequirementDescription,
                        txt,
                        divs
                    )
                );
            }
        }

        Task ISimpleEventProcesser.ProcessEventAsync(string eventName, string eventArgument)
        {
            if (eventName == "delete")
            {
                // Only an approval present in the model's received list can be deleted, and only
                // when the same manager-or-approver rule shown on the delete button holds.
                var approvalToDelete = this.model.BuildApprovalsReceived.FirstOrDefault(a => a.Approval_Id == (int?)AH.ParseInt(eventArgument));
                if (approvalToDelete != null && (this.canManage || string.Equals(approvalToDelete.User_Name, UserContext.Current.UserInfo.Name)))
                    DB.Promotions_DeleteApproval(approvalToDelete.Approval_Id);
            }
            else if (eventName == "add")
            {
                // int.Parse throws if the hidden input holds no number, so "add" needs SetValues
                // to have stored a numeric index first.
                var index = int.Parse(this.hdnSelectedIndex.Attributes["value"]);
                var statuses = this.model.GetManualApprovalStatus(this.stage);
                // The index must be below the number of requirements, and the current user must be
                // able to approve that requirement; otherwise nothing is recorded.
                if (statuses.Count > index && statuses[index].CanApprove(UserContext.Current.UserInfo))
                {
                    // The requirement's description is saved with the approval, and the event
                    // argument is passed through as the last value.
                    DB.Promotions_AddApproval(
                        this.model.Build.Build_Id,
                        this.stage.Name,
                        index,
                        "MW",
                        UserContext.Current.UserInfo.Name,
                        this.model.GetManualApprovalStatus(this.stage)[int.Parse(this.hdnSelectedIndex.Attributes["value"])].RequirementDescription,
                        eventArgument
                    );
                }
            }
            else
            {
                // Any event name other than "delete" or "add" is rejected with an exception.
                throw new InvalidOperationException(eventName);
            }

            // Runs after either event, including a delete or add that ended up changing nothing.
            BuildMasterServiceMessenger.RunExecuter("Scheduled Promotion Dispatcher");
            return Privobex.PrivobexLib.NullTask;
        }

        string IMandatoryClientIdPolicyContainer.ID { get => this.divContainer.ID; set => this.divContainer.ID = value; }
        bool? IMandatoryClientIdPolicyContainer.IsIdRequired => true;

        /// <summary>
        /// Because the key is the hidden input's name, the value the browser posts under that name
        /// comes back through SetValues.
        /// </summary>
        string ISimplePostControl.Key { get => this.hdnSelectedIndex.Attributes["name"]; set => this.hdnSelectedIndex.Attributes["name"] = value; }
        void ISimplePostControl.SetValues(string[] values)
        {
            // Only the first posted value is kept; a null array leaves the value null.
            this.hdnSelectedIndex.Attributes["value"] = values?.FirstOrDefault();
        }
    }
}
