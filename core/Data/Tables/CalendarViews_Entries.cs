/*
 * Carries one entry with a required start and application, and an optional end, release, build,
 * execution, environment, stage and target, as a plain property bag.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A deployment, scheduled promotion or release target that a calendar view shows.</summary>
    public sealed class CalendarViews_Entries
    {
        public DateTime Start_Date { get; set; }
        /// <summary>
        /// Nullable, so an entry may have only a Start_Date.
        /// </summary>
        public DateTime? End_Date { get; set; }
        public int Application_Id { get; set; }
        public string Application_Name { get; set; }
        public int? Release_Id { get; set; }
        public string Release_Number { get; set; }
        public int? Build_Id { get; set; }
        public string Build_Number { get; set; }
        /// <summary>
        /// The execution id and its status code are both optional.
        /// </summary>
        public int? Execution_Id { get; set; }
        public string ExecutionStatus_Code { get; set; }
        public string Environment_Name { get; set; }
        public string PipelineStage_Name { get; set; }
        public string Target_Name { get; set; }
    }
}
