/*
 * Gathers, from an execution row and its related records, what the execution pages display and
 * which actions the current user may take. Create is the only way to get an instance because the
 * constructor is private. It reads the related row from the database once, derives the title,
 * pipeline name and creation date, and asks WebUserContext for the debug-log and cancel
 * permissions. All properties have private setters, so the values are fixed once Create returns.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Executions
{
    /// <summary>
    /// What the execution pages show of an execution: its state, dates and what it ran, and what
    /// the signed-in user may do with it.
    /// </summary>
    internal sealed class BuildMasterExecutionInfo
    {
        private BuildMasterExecutionInfo()
        {
        }

        public int ExecutionId { get; private set; }
        public string ModeCode { get; private set; }
        public string RunStateCode { get; private set; }
        public string StatusCode { get; private set; }
        public string PageTitle { get; private set; }
        public int? ApplicationId { get; private set; }
        public int? EnvironmentId { get; private set; }
        public string EnvironmentName { get; private set; }
        /// <summary>Executions are not recorded against one server; null.</summary>
        public string ServerName { get; private set; }
        public string ServerUrl { get; private set; }
        public string PlanName { get; private set; }
        public string PipelineName { get; private set; }
        public string PipelineStageName { get; private set; }
        public string RepositoryMonitorName { get; private set; }
        public string WebhookName { get; private set; }
        public string CreatedByUserName { get; private set; }
        public DateTime CreatedOnDate { get; private set; }
        public DateTime StartDate { get; private set; }
        public DateTime? EndDate { get; private set; }
        public string CanceledByUserName { get; private set; }
        public DateTime? CanceledOnDate { get; private set; }
        /// <summary>Drift is not checked by these executions; null.</summary>
        public bool? DriftDetected { get; private set; }
        public bool CanViewDebugLogs { get; private set; }
        public bool CanCancel { get; private set; }

        /// <summary>
        /// The info of the execution, or null when <paramref name="execution"/> is null.
        /// </summary>
        public static BuildMasterExecutionInfo Create(Executions_Extended execution, DB.Context db)
        {
            if (execution == null)
                return null;

            // The query result is filtered again by id. When no row matches, related is null:
            // plan, stage, repository monitor and webhook names stay null, and CreatedOnDate falls
            // back to Start_Date.
            var related = db.Executions_GetExecutionAndRelated(execution.Execution_Id).FirstOrDefault(e => e.Execution_Id == execution.Execution_Id);

            // Modes B, S and T count as build executions. Cancelling them needs the build-cancel
            // task in the execution's application and environment, while any other mode needs
            // configuration-management rights.
            bool isBuildExecution = execution.ExecutionMode_Code == "B" || execution.ExecutionMode_Code == "S" || execution.ExecutionMode_Code == "T";

            // Only a mode M execution whose related row has a type name gets a named title: for
            // example, type name X on execution 42 gives "X (Execution #42)", and every other
            // execution gives "Execution #42". The pipeline name is kept only for modes B and S,
            // so a T execution shows none. CanCancel is false when the run state is C or a cancel
            // date is recorded, whatever the user's rights.
            return new BuildMasterExecutionInfo
            {
                ExecutionId = execution.Execution_Id,
                ModeCode = execution.ExecutionMode_Code,
                RunStateCode = execution.ExecutionRunState_Code,
                StatusCode = execution.ExecutionStatus_Code,
                PageTitle = related?.ExecutionMode_Code == "M" && related.ExecutionType_Name != null
                    ? $"{related.ExecutionType_Name} (Execution #{execution.Execution_Id})"
                    : $"Execution #{execution.Execution_Id}",
                ApplicationId = execution.Application_Id,
                EnvironmentId = execution.Environment_Id,
                EnvironmentName = execution.Environment_Name,
                PlanName = related?.Plan_Name,
                PipelineName = execution.ExecutionMode_Code == "B" || execution.ExecutionMode_Code == "S" ? related?.Pipeline_Name : null,
                PipelineStageName = related?.PipelineStage_Name,
                RepositoryMonitorName = related?.RepositoryMonitor_Name,
                WebhookName = related?.Webhook_Name,
                CreatedByUserName = execution.CreatedBy_User_Name,
                CreatedOnDate = related?.CreatedOn_Date ?? execution.Start_Date,
                StartDate = execution.Start_Date,
                EndDate = execution.End_Date,
                CanceledByUserName = execution.CanceledBy_User_Name,
                CanceledOnDate = execution.CanceledOn_Date,
                CanViewDebugLogs = WebUserContext.CanPerformTask(BuildMasterSecuredTask.ExecutionDetailsPage_ViewDebugLogs, applicationId: execution.Application_Id, environmentId: execution.Environment_Id),
                CanCancel = execution.ExecutionRunState_Code != "C" && execution.CanceledOn_Date == null && (isBuildExecution
                    ? WebUserContext.CanPerformTask(BuildMasterSecuredTask.Builds_CancelBuilds, applicationId: execution.Application_Id, environmentId: execution.Environment_Id)
                    : WebUserContext.CanPerformTask(BuildMasterSecuredTask.Administration_ManageConfiguration))
            };
        }
    }
}
