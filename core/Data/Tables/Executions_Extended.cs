/*
 * Holds the columns shared by execution views. It is the base class of the build trigger, event
 * listener, manual and pipeline stage execution shapes, which add their own fields.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>
    /// Not sealed and without IBuildData; subclasses that need IBuildData implement it themselves
    /// and map the nullable Build_Id.
    /// </summary>
    public class Executions_Extended
    {
        public int Execution_Id { get; set; }
        public string ExecutionMode_Code { get; set; }
        public string ExecutionRunState_Code { get; set; }
        public string ExecutionStatus_Code { get; set; }
        /// <summary>
        /// Start/End and ExecutionStart/ExecutionEnded are separate date pairs; among the dates,
        /// only the two end dates and the cancellation date are nullable.
        /// </summary>
        public DateTime Start_Date { get; set; }
        public DateTime? End_Date { get; set; }
        public DateTime ExecutionStart_Date { get; set; }
        public DateTime? ExecutionEnded_Date { get; set; }
        public DateTime? CanceledOn_Date { get; set; }
        public string CanceledBy_User_Name { get; set; }
        public string CreatedBy_User_Name { get; set; }
        public int? Application_Id { get; set; }
        public string Application_Name { get; set; }
        public int? ApplicationGroup_Id { get; set; }
        public int? Release_Id { get; set; }
        public string Release_Number { get; set; }
        public string Release_Name { get; set; }
        public int? Build_Id { get; set; }
        public string Build_Number { get; set; }
        public int? Environment_Id { get; set; }
        public string Environment_Name { get; set; }
    }
}
