using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;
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

        private ActivePipelineStageTargetDeploymentExecution(PipelineStageTargetExecutions_Extended execution, ScopedStatementBlock script)
            : base(execution.Execution_Id, script)
        {
            this.execution = execution;
        }

        public override string Description => $"Deployment ({this.execution.Execution_Id}) of {this.execution.Application_Name} {this.execution.Release_Number} build {this.execution.Build_Number} to {this.execution.PipelineStage_Name}";

        protected override IVariableEvaluationContext Variables => GetVariables(this.execution);

        public static Task<ActivePipelineStageTargetDeploymentExecution> CreateAsync(PipelineStageTargetExecutions_Extended execution, ScopedStatementBlock script) =>
            Task.FromResult(new ActivePipelineStageTargetDeploymentExecution(execution, script));
    }
}
