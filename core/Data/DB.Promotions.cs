/*
 * Keeps at most one scheduled promotion per build and pipeline stage, reads the ones that are due,
 * and records or removes approvals. Scheduling is an upsert on (Build_Id, PipelineStage_Name), so
 * scheduling again replaces the date, scheduler, reason and variables, while a null date deletes
 * the schedule instead. A promotion is due when its date is at or before the database's now(), and
 * due promotions come back oldest first. Approvals are only appended, or deleted by id.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data
{
    partial class DB
    {
        /// <summary>
        /// Static forms forward to the default context with the same arguments and defaults.
        /// </summary>
        public static void Promotions_SchedulePromotion(int build_Id, string pipelineStage_Name, DateTime? promoteOn_Date, string scheduled_Reason, string variables_Xml = null, string scheduler_UserName = null) => Context.Default.Promotions_SchedulePromotion(build_Id, pipelineStage_Name, promoteOn_Date, scheduled_Reason, variables_Xml, scheduler_UserName);
        public static Task<List<ScheduledPromotions>> Promotions_GetDueScheduledPromotionsAsync() => Context.Default.Promotions_GetDueScheduledPromotionsAsync();
        public static void Promotions_AddApproval(int build_Id, string pipelineStage_Name, int requirement_Index, string approvalType_Code, string user_Name, string requirement_Description, string comments_Text) => Context.Default.Promotions_AddApproval(build_Id, pipelineStage_Name, requirement_Index, approvalType_Code, user_Name, requirement_Description, comments_Text);
        public static void Promotions_DeleteApproval(int approval_Id) => Context.Default.Promotions_DeleteApproval(approval_Id);

        partial class Context
        {
            /// <summary>
            /// Schedules the promotion of the build to the stage, by the signed-in user unless
            /// <paramref name="scheduler_UserName"/> is given; a null date removes the schedule.
            /// </summary>
            public void Promotions_SchedulePromotion(int build_Id, string pipelineStage_Name, DateTime? promoteOn_Date, string scheduled_Reason, string variables_Xml = null, string scheduler_UserName = null)
            {
                // CurrentUserName can itself be null when nobody is signed in, so the scheduler
                // column may be stored as null.
                scheduler_UserName = scheduler_UserName ?? CurrentUserName;
                // Only the presence of a date chooses between deleting and saving; the reason and
                // variables are ignored on delete.
                if (promoteOn_Date == null)
                {
                    // Deletes by build and stage; if no schedule exists, nothing changes.
                    this.Execute("DELETE FROM ScheduledPromotions WHERE Build_Id = @build_Id AND PipelineStage_Name = @pipelineStage_Name", new { build_Id, pipelineStage_Name });
                    // Returning here keeps the insert below from running with a null date, which
                    // .Value would reject.
                    return;
                }

                // A second schedule for the same build and stage overwrites the row. The date is
                // converted to UTC and wrapped as a DateTimeOffset with zero offset.
                // ToUniversalTime treats a Local or Unspecified DateTime as local, so 10:00 on a
                // server at UTC+2 is stored as 08:00 +00:00.
                this.Execute(
                    "INSERT INTO ScheduledPromotions (Build_Id, PipelineStage_Name, PromoteOn_Date, Scheduler_User_Name, Scheduled_Reason, Variables_Xml) VALUES (@build_Id, @pipelineStage_Name, @promoteOn_Date, @scheduler_UserName, @scheduled_Reason, @variables_Xml)" +
                    " ON CONFLICT (Build_Id, PipelineStage_Name) DO UPDATE SET PromoteOn_Date = EXCLUDED.PromoteOn_Date, Scheduler_User_Name = EXCLUDED.Scheduler_User_Name, Scheduled_Reason = EXCLUDED.Scheduled_Reason, Variables_Xml = EXCLUDED.Variables_Xml",
                    new { build_Id, pipelineStage_Name, promoteOn_Date = new DateTimeOffset(DateTime.SpecifyKind(promoteOn_Date.Value.ToUniversalTime(), DateTimeKind.Utc)), scheduler_UserName, scheduled_Reason, variables_Xml });
            }

            /// <summary>
            /// Scheduled promotions whose time has come, oldest first.
            /// </summary>
            public Task<List<ScheduledPromotions>> Promotions_GetDueScheduledPromotionsAsync() => this.QueryAsync<ScheduledPromotions>(
                "SELECT Build_Id, PipelineStage_Name, PromoteOn_Date, Scheduler_User_Name, Scheduled_Reason, Variables_Xml FROM ScheduledPromotions WHERE PromoteOn_Date <= now() ORDER BY PromoteOn_Date");

            /// <summary>The build's scheduled promotions, soonest first.</summary>
            public List<BuildPromotionsScheduled_Extended> Promotions_GetScheduledPromotions(int build_Id) => this.Query<BuildPromotionsScheduled_Extended>(
                "SELECT s.Build_Id, b.Build_Number, COALESCE(b.Application_Id, r.Application_Id) AS Application_Id, s.PipelineStage_Name, s.PromoteOn_Date, s.Scheduler_User_Name, s.Scheduled_Reason, s.Variables_Xml"
                + " FROM ScheduledPromotions s JOIN Builds b ON b.Build_Id = s.Build_Id LEFT JOIN Releases r ON r.Release_Id = b.Release_Id WHERE s.Build_Id = @build_Id ORDER BY s.PromoteOn_Date",
                new { build_Id });

            /// <summary>The approvals the build received for its promotions, in the order received.</summary>
            public List<PromotionApprovals> Promotions_GetApprovals(int build_Id) => this.Query<PromotionApprovals>(
                "SELECT Approval_Id, Build_Id, PipelineStage_Name, Requirement_Index, ApprovalType_Code, User_Name, Requirement_Description, Comments_Text, Received_Date FROM PromotionApprovals WHERE Build_Id = @build_Id ORDER BY Received_Date, Approval_Id",
                new { build_Id });

            /// <summary>Records a user's approval of one requirement of the build's promotion to the stage.</summary>
            public void Promotions_AddApproval(int build_Id, string pipelineStage_Name, int requirement_Index, string approvalType_Code, string user_Name, string requirement_Description, string comments_Text) => this.Execute(
                "INSERT INTO PromotionApprovals (Build_Id, PipelineStage_Name, Requirement_Index, ApprovalType_Code, User_Name, Requirement_Description, Comments_Text)"
                + " VALUES (@build_Id, @pipelineStage_Name, @requirement_Index, @approvalType_Code, @user_Name, @requirement_Description, @comments_Text)",
                new { build_Id, pipelineStage_Name, requirement_Index, approvalType_Code, user_Name, requirement_Description, comments_Text });

            /// <summary>
            /// Deletes the single approval by its id, whatever build or stage it belongs to.
            /// </summary>
            public void Promotions_DeleteApproval(int approval_Id) => this.Execute("DELETE FROM PromotionApprovals WHERE Approval_Id = @approval_Id", new { approval_Id });
        }
    }
}
