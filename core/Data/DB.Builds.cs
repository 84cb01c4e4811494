using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data
{
    partial class DB
    {
        public static Task<PipelineStageTargetExecutions_Extended> Builds_GetPipelineStageTargetExecutionAsync(int executionId) => Context.Default.Builds_GetPipelineStageTargetExecutionAsync(executionId);

        partial class Context
        {
            public Task<PipelineStageTargetExecutions_Extended> Builds_GetPipelineStageTargetExecutionAsync(int executionId) => this.QueryFirstAsync<PipelineStageTargetExecutions_Extended>(
                "SELECT x.*, d.PipelineStageDeploymentExecution_Id, COALESCE(b.Pipeline_Name, r.Pipeline_Name) AS Pipeline_Name, d.PipelineStage_Name, d.Plan_Name, d.PipelineStageTarget_Index"
                + " FROM Executions_Extended x JOIN PipelineStageTargetExecutions d ON d.Execution_Id = x.Execution_Id"
                + " LEFT JOIN Builds b ON b.Build_Id = x.Build_Id LEFT JOIN Releases r ON r.Release_Id = x.Release_Id"
                + " WHERE x.Execution_Id = @executionId",
                new { executionId });
        }
    }
}
