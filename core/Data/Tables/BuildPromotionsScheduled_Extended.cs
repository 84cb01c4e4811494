/*
 * One scheduled promotion of a build to a pipeline stage, with who scheduled it, why, when it
 * runs, and its variables as XML text.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class BuildPromotionsScheduled_Extended
    {
        public int Build_Id { get; set; }
        public string Build_Number { get; set; }
        public int? Application_Id { get; set; }
        public string PipelineStage_Name { get; set; }
        public DateTime PromoteOn_Date { get; set; }
        public string Scheduler_User_Name { get; set; }
        public string Scheduled_Reason { get; set; }
        public string Variables_Xml { get; set; }
    }
}
