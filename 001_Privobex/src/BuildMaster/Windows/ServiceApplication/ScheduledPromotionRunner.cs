using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.DataModels;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    /// <summary>
    /// Promotes builds whose scheduled promotion time has come and deploys them to the stage. A
    /// promotion whose requirements are not met yet stays scheduled and is tried again on the next
    /// run (approvals trigger a run at once).
    /// </summary>
    [DisplayName("Scheduled Promotion Dispatcher")]
    [Description("Promotes and deploys builds whose scheduled promotions are due.")]
    internal sealed class ScheduledPromotionRunner : Privobex.TaskRunnerWithLoupe
    {
        public override TimeSpan? TimedInterval => TimeSpan.FromMinutes(1);

        public override TimeSpan StartupDelay => TimeSpan.FromSeconds(45);

        protected override Task RunAsync(System.Threading.CancellationToken cancellationToken, object arguments) => PromoteDueAsync(this, null);

        /// <summary>
        /// Promotes the due scheduled promotions (of one build when <paramref name="buildId"/> is
        /// given); returns how many were promoted.
        /// </summary>
        internal static async Task<int> PromoteDueAsync(ILogger log, int? buildId)
        {
            int promoted = 0;
            foreach (var scheduled in await DB.Promotions_GetDueScheduledPromotionsAsync())
            {
                if (buildId != null && scheduled.Build_Id != buildId)
                    continue;

                try
                {
                    var build = new BuildModel(scheduled.Build_Id, null);
                    int promotionId = await build.PromoteBuildAsync(scheduled.PipelineStage_Name, scheduled.Scheduled_Reason, false, scheduled.Scheduler_User_Name);
                    int executionId = await build.DeployBuildAsync(promotionId, ParseVariables(scheduled.Variables_Xml), null, scheduled.Scheduler_User_Name);
                    DB.Promotions_SchedulePromotion(scheduled.Build_Id, scheduled.PipelineStage_Name, null, null, null);
                    log.LogInformation($"Promoted build {scheduled.Build_Id} to {scheduled.PipelineStage_Name} as scheduled by {scheduled.Scheduler_User_Name ?? "(unknown)"}; execution {executionId}.");
                    promoted++;
                }
                catch (Exception ex)
                {
                    log.LogDebug($"Scheduled promotion of build {scheduled.Build_Id} to {scheduled.PipelineStage_Name} can't be made yet: {ex.Message}");
                }
            }

            if (promoted > 0)
                BuildMasterServiceMessengerServer.RunExecuter("Execution Dispatcher");

            return promoted;
        }

        /// <summary>
        /// The prompted variable values saved with the schedule: each element with a Name
        /// attribute, its value in a Value attribute or its text.
        /// </summary>
        private static Dictionary<string, string> ParseVariables(string xml)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(xml))
                return values;

            foreach (var e in XElement.Parse(xml).DescendantsAndSelf().Where(e => e.Attribute("Name") != null))
                values[(string)e.Attribute("Name")] = (string)e.Attribute("Value") ?? e.Value;

            return values;
        }
    }
}
