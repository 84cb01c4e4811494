/*
 * Adds the parent stage deployment execution, pipeline, stage, plan, target index and promotion
 * details to the execution columns, and implements IBuildData.
 */
using System;
using Privobex.BuildMaster.Data;

namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class PipelineStageTargetExecutions_Extended : Executions_Extended, IBuildData
    {
        /// <summary>
        /// A nullable id of the stage deployment execution.
        /// </summary>
        public int? PipelineStageDeploymentExecution_Id { get; set; }
        public string Pipeline_Name { get; set; }
        public string PipelineStage_Name { get; set; }
        public string Plan_Name { get; set; }
        public int? PipelineStageTarget_Index { get; set; }
        public int? Promotion_Id { get; set; }
        /// <summary>
        /// A null Build_Id reads as 0 through IBuildData, while the public property stays null.
        /// </summary>
        int IBuildData.Build_Id => this.Build_Id.GetValueOrDefault();
        public DateTime CreatedOn_Date { get; set; }
        public string PromotionStatus_Name { get; set; }
        public DateTime? Promoted_Date { get; set; }
    }
}
