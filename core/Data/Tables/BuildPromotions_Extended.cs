/*
 * One promotion of a build to a pipeline stage, joined with the build's status, release,
 * application and pipeline names, and with who promoted it.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class BuildPromotions_Extended
    {
        public int Promotion_Id { get; set; }
        public int Build_Id { get; set; }
        public string Build_Number { get; set; }
        public string BuildStatus_Name { get; set; }
        public int? Release_Id { get; set; }
        public string Release_Number { get; set; }
        public string Release_Name { get; set; }
        public int? Application_Id { get; set; }
        public string Application_Name { get; set; }
        public string Pipeline_Name { get; set; }
        public string PipelineStage_Name { get; set; }
        public DateTime Promoted_Date { get; set; }
        public string PromotedBy_Name { get; set; }
        public string Comments_Text { get; set; }
        public bool Forced_Indicator { get; set; }
        public string PromotionStatus_Name { get; set; }
        /// <summary>
        /// The three StatusOverridden columns describe an override of the promotion's status; the
        /// date is nullable for promotions without one.
        /// </summary>
        public DateTime? StatusOverridden_Date { get; set; }
        public string StatusOverriddenBy_User_Name { get; set; }
        public string StatusOverriddenReason_Text { get; set; }
    }
}
