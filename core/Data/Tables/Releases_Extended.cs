/*
 * Adds fields to Releases_Slim: the latest and furthest pipeline stage names, and details of the
 * latest build, promotion and execution. Every id and date here is nullable.
 */
using System;
using Privobex.BuildMaster.Data;

namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class Releases_Extended : Releases_Slim
    {
        public int? ApplicationGroup_Id { get; set; }
        public string Latest_PipelineStage_Name { get; set; }
        public string Furthest_PipelineStage_Name { get; set; }
        public int? Latest_Build_Id { get; set; }
        public string Latest_Build_Number { get; set; }
        public int? Latest_Promotion_Id { get; set; }
        public DateTime? Latest_Promoted_Date { get; set; }
        public string Latest_PromotionStatus_Name { get; set; }
        public string Latest_Promotion_PipelineStage_Name { get; set; }
        public int? Latest_Execution_Id { get; set; }
        /// <summary>
        /// The run state and the status of the latest execution are kept as separate codes.
        /// </summary>
        public string Latest_Execution_RunState_Code { get; set; }
        public string Latest_Execution_Status_Code { get; set; }
        public DateTime? Latest_Execution_Start_Date { get; set; }
        public int? Latest_Execution_Environment_Id { get; set; }
    }
}
