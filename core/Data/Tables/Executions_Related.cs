/*
 * Puts an execution together with its pipeline, stage target, plan, manual execution, repository
 * monitor and webhook details into one flat shape, apart from the Executions_Extended hierarchy.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>
    /// An execution with the details of its mode, as listed with the executions related to it (a
    /// pipeline stage deployment and the deployments to each of its targets).
    /// </summary>
    public sealed class Executions_Related : IBuildData
    {
        public int Execution_Id { get; set; }
        public string ExecutionMode_Code { get; set; }
        public string ExecutionRunState_Code { get; set; }
        public string ExecutionStatus_Code { get; set; }
        public DateTime Start_Date { get; set; }
        public DateTime? End_Date { get; set; }
        /// <summary>
        /// Has a CreatedOn_Date where Executions_Extended has ExecutionStart_Date and
        /// ExecutionEnded_Date.
        /// </summary>
        public DateTime CreatedOn_Date { get; set; }
        public DateTime? CanceledOn_Date { get; set; }
        public string CanceledBy_User_Name { get; set; }
        public string CreatedBy_User_Name { get; set; }
        public int? Application_Id { get; set; }
        public string Application_Name { get; set; }
        public int? Release_Id { get; set; }
        public string Release_Number { get; set; }
        public string Release_Name { get; set; }
        public int? Build_Id { get; set; }
        public string Build_Number { get; set; }
        public int? Environment_Id { get; set; }
        public string Environment_Name { get; set; }
        public string Pipeline_Name { get; set; }
        public string PipelineStage_Name { get; set; }
        /// <summary>
        /// A nullable target index sits beside the stage name.
        /// </summary>
        public int? PipelineStageTarget_Index { get; set; }
        public string Plan_Name { get; set; }
        public string ExecutionType_Name { get; set; }
        public string ManualExecution_Configuration { get; set; }
        public string RepositoryMonitor_Name { get; set; }
        public string Webhook_Name { get; set; }

        /// <summary>
        /// This explicit IBuildData member maps a missing build to 0. A row whose Build_Id is null
        /// reports 0 through IBuildData, while the public property still reads null, so code
        /// reading the interface cannot tell "no build" from a build id of 0.
        /// </summary>
        int IBuildData.Build_Id => this.Build_Id ?? 0;
    }
}
