/*
 * Turns a stage gate's manual approval requirements and automated check results into lists and
 * totals. The constructor splits the manual entries into user and group requirements, each paired
 * with the approvals received for it. It also sums how many approvals are required and how many
 * count toward them.
 */
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Pipelines;
using Privobex.Extensibility.PromotionRequirements;

namespace Privobex.BuildMaster.DataModels
{
    /// <summary>How far a build meets the approvals and automated checks of a stage's gate.</summary>
    public sealed class BuildApprovalStatus
    {
        internal BuildApprovalStatus(IList<ManualApprovalStatus> manual, IEnumerable<AutomatedCheckStatus> automatedChecks)
        {
            // Keeps only entries with a user approval, and pairs each with the first received
            // approval alone. Received is null when none has arrived.
            this.UserApprovals = manual.Where(m => m.UserApproval != null)
                .Select(m => new UserApprovalStatus(m.UserApproval, m.ApprovalsReceived.Select(r => new ReceivedApproval(r.User_Name, r.Received_Date, r.Comments_Text)).FirstOrDefault()))
                .ToList();
            // Group requirements keep every received approval, in the order the entry lists them.
            this.GroupApprovals = manual.Where(m => m.GroupApproval != null)
                .Select(m => new GroupApprovalStatus(m.GroupApproval, m.ApprovalsReceived.Select(r => new ReceivedApproval(r.User_Name, r.Received_Date, r.Comments_Text)).ToList()))
                .ToList();
            // The totals run over every manual entry, including any that has neither a user nor a
            // group approval.
            this.ManualApprovalsRequiredCount = manual.Sum(m => m.RequiredCount);
            // Each requirement counts at most its RequiredCount, so surplus approvals on one
            // cannot make up for another. For example, requirements of 2 and 1 with 3 and 0
            // received give 2 of 3.
            this.ManualApprovalsReceivedCount = manual.Sum(m => System.Math.Min(m.ApprovalsReceived.Count, m.RequiredCount));
            // Copied into a list so the enumerable is read only once, here.
            this.AutomatedChecks = automatedChecks.ToList();
        }

        public List<UserApprovalStatus> UserApprovals { get; }
        public List<GroupApprovalStatus> GroupApprovals { get; }
        public int ManualApprovalsRequiredCount { get; }
        public int ManualApprovalsReceivedCount { get; }
        public List<AutomatedCheckStatus> AutomatedChecks { get; }

        /// <summary>
        /// One approval as received: who gave it, when, and with what comments.
        /// </summary>
        public sealed class ReceivedApproval
        {
            internal ReceivedApproval(string userName, System.DateTime date, string comments)
            {
                this.UserName = userName;
                this.Date = date;
                this.Comments = comments;
            }

            public string UserName { get; }
            public System.DateTime Date { get; }
            public string Comments { get; }
        }

        public sealed class UserApprovalStatus
        {
            /// <summary>
            /// Received may be null, meaning the user approval has not been given.
            /// </summary>
            internal UserApprovalStatus(UserApproval approval, ReceivedApproval received)
            {
                this.Approval = approval;
                this.Received = received;
            }

            public UserApproval Approval { get; }
            /// <summary>The approval given, or null.</summary>
            public ReceivedApproval Received { get; }
        }

        public sealed class GroupApprovalStatus
        {
            internal GroupApprovalStatus(GroupApproval approval, List<ReceivedApproval> received)
            {
                this.Approval = approval;
                this.Received = received;
            }

            public GroupApproval Approval { get; }
            public List<ReceivedApproval> Received { get; }
        }

        public sealed class AutomatedCheckStatus
        {
            /// <summary>
            /// Pairs the state of an automated gate check with text describing it.
            /// </summary>
            internal AutomatedCheckStatus(PromotionRequirementState state, string description)
            {
                this.State = state;
                this.Description = description;
            }

            public PromotionRequirementState State { get; }
            public string Description { get; }
        }
    }
}
