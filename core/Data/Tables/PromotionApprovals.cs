/*
 * Records one approval received for a build at a pipeline stage, tied to a requirement index, with
 * its type, user, requirement description, comments and date.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class PromotionApprovals
    {
        public int Approval_Id { get; set; }
        public int Build_Id { get; set; }
        public string PipelineStage_Name { get; set; }
        public int Requirement_Index { get; set; }
        public string ApprovalType_Code { get; set; }
        public string User_Name { get; set; }
        public string Requirement_Description { get; set; }
        public string Comments_Text { get; set; }
        public DateTime Received_Date { get; set; }
    }
}
