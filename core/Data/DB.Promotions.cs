using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data
{
    partial class DB
    {
        public static void Promotions_SchedulePromotion(int build_Id, string pipelineStage_Name, DateTime? promoteOn_Date, string scheduler_UserName, string scheduled_Reason, string variables_Xml = null) => Context.Default.Promotions_SchedulePromotion(build_Id, pipelineStage_Name, promoteOn_Date, scheduler_UserName, scheduled_Reason, variables_Xml);
        public static Task<List<ScheduledPromotions>> Promotions_GetDueScheduledPromotionsAsync() => Context.Default.Promotions_GetDueScheduledPromotionsAsync();

        partial class Context
        {
            /// <summary>
            /// Schedules the promotion of the build to the stage; a null date removes the schedule.
            /// </summary>
            public void Promotions_SchedulePromotion(int build_Id, string pipelineStage_Name, DateTime? promoteOn_Date, string scheduler_UserName, string scheduled_Reason, string variables_Xml = null)
            {
                if (promoteOn_Date == null)
                {
                    this.Execute("DELETE FROM ScheduledPromotions WHERE Build_Id = @build_Id AND PipelineStage_Name = @pipelineStage_Name", new { build_Id, pipelineStage_Name });
                    return;
                }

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
        }
    }
}
