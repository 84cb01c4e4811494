using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Pipelines;
using Privobex.Extensibility.UserDirectories;

namespace Privobex.BuildMaster.DataModels
{
    /// <summary>
    /// One manual approval a stage's gate asks for (a user's, or a number of a group's members')
    /// and the approvals the build received for it.
    /// </summary>
    public sealed class ManualApprovalStatus
    {
        internal ManualApprovalStatus(UserApproval userApproval, GroupApproval groupApproval, IEnumerable<PromotionApprovals> received)
        {
            this.UserApproval = userApproval;
            this.GroupApproval = groupApproval;
            this.ApprovalsReceived = received.ToList();
        }

        public UserApproval UserApproval { get; }
        public GroupApproval GroupApproval { get; }
        public List<PromotionApprovals> ApprovalsReceived { get; }

        /// <summary>How many approvals the requirement needs.</summary>
        public int RequiredCount => this.GroupApproval?.Count ?? 1;
        public bool IsMet => this.ApprovalsReceived.Count >= this.RequiredCount;

        public string RequirementDescription =>
            !string.IsNullOrWhiteSpace(this.UserApproval?.Description ?? this.GroupApproval?.Description) ? (this.UserApproval?.Description ?? this.GroupApproval.Description)
            : this.UserApproval != null ? "Approval from user " + this.UserApproval.Name
            : this.GroupApproval.Count + " approval" + (this.GroupApproval.Count == 1 ? "" : "s") + " from group " + this.GroupApproval.Name;

        /// <summary>
        /// Whether the user may give an approval the requirement still needs: the user named, or
        /// a member of the group who has not approved it yet.
        /// </summary>
        public bool CanApprove(IUserDirectoryUser user)
        {
            if (user == null || this.IsMet)
                return false;
            if (this.UserApproval != null)
                return string.Equals(user.Name, this.UserApproval.Name, StringComparison.OrdinalIgnoreCase);
            return user.IsMemberOfGroup(this.GroupApproval.Name)
                && !this.ApprovalsReceived.Any(a => string.Equals(a.User_Name, user.Name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
