using System;
using Privobex.BuildMaster.Data;

namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class Releases_Extended : IReleaseData
    {
        public int Release_Id { get; set; }
        public int Application_Id { get; set; }
        public string Application_Name { get; set; }
        public int? ApplicationGroup_Id { get; set; }
        public string Release_Number { get; set; }
        public string Release_Name { get; set; }
        public int Release_Sequence { get; set; }
        public string Pipeline_Name { get; set; }
        public string ReleaseStatus_Code { get; set; }
        public string ReleaseStatus_Name { get; set; }
        public string ReleaseTemplate_Name { get; set; }
        public DateTime? Target_Date { get; set; }
        public DateTime CreatedOn_Date { get; set; }
        public string CreatedBy_User_Name { get; set; }
        public DateTime? CancelledOn_Date { get; set; }
        public string CancelledBy_User_Name { get; set; }
        public string CancelledReason_Text { get; set; }
        public string Latest_PipelineStage_Name { get; set; }
        public string Furthest_PipelineStage_Name { get; set; }
        public int? Latest_Build_Id { get; set; }
        public string Latest_Build_Number { get; set; }
        public int? Latest_Promotion_Id { get; set; }
        public DateTime? Latest_Promoted_Date { get; set; }
        public string Latest_PromotionStatus_Name { get; set; }
        public string Latest_Promotion_PipelineStage_Name { get; set; }
        public int? Latest_Execution_Id { get; set; }
        public string Latest_Execution_RunState_Code { get; set; }
        public string Latest_Execution_Status_Code { get; set; }
        public DateTime? Latest_Execution_Start_Date { get; set; }
        public int? Latest_Execution_Environment_Id { get; set; }
    }
}
