using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.Extensibility.RaftRepositories;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Variables;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions
{
    /// <summary>
    /// Runs the deployment of a build to one target of a pipeline stage.
    /// </summary>
    internal sealed class ActivePipelineStageTargetDeploymentExecution : ActiveScriptExecution
    {
        private readonly PipelineStageTargetExecutions_Extended execution;

        private ActivePipelineStageTargetDeploymentExecution(PipelineStageTargetExecutions_Extended execution, ScopedStatementBlock script, IVariableEvaluationContext variables)
            : base(execution.Execution_Id, script)
        {
            this.execution = execution;
            this.Variables = variables;
        }

        public override string Description => $"Deployment ({this.execution.Execution_Id}) of {this.execution.Application_Name} {this.execution.Release_Number} build {this.execution.Build_Number} to {this.execution.PipelineStage_Name}";

        /// <summary>
        /// The values given to the stage deployment (prompted on promotion), then the variables of
        /// the build, release, pipeline stage and pipeline, then the configuration variables.
        /// </summary>
        protected override IVariableEvaluationContext Variables { get; }

        public static async Task<ActivePipelineStageTargetDeploymentExecution> CreateAsync(PipelineStageTargetExecutions_Extended execution, ScopedStatementBlock script)
        {
            var pipeline = (await Pipeline.LoadFromRaftAsync(RaftItemId.TryParse(RaftItemType.Pipeline, execution.Application_Id, execution.Pipeline_Name)).ConfigureAwait(false)).Pipeline;
            var given = await DB.Executions_GetExecutionVariablesAsync(execution.PipelineStageDeploymentExecution_Id ?? execution.Execution_Id).ConfigureAwait(false);
            return new ActivePipelineStageTargetDeploymentExecution(execution, script, GetVariables(execution, given, pipeline, pipeline?.TryGetStage(execution.PipelineStage_Name)));
        }
    }
}
