using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.PlanExecuter;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions
{
    /// <summary>
    /// Deploys a build to a pipeline stage: queues a deployment to each of the stage's targets and
    /// ends with the worst of their statuses.
    /// </summary>
    internal sealed class ActivePipelineStageDeploymentExecution : ActiveLoggedExecution
    {
        private readonly PipelineStageExecuter stageExecuter;

        public ActivePipelineStageDeploymentExecution(PipelineStageExecuter stageExecuter)
            : base(stageExecuter.Execution.Execution_Id)
        {
            this.stageExecuter = stageExecuter;
        }

        public override string Description => $"Pipeline stage deployment ({this.ExecutionId}) of build {this.stageExecuter.Execution.Build_Number} to {this.stageExecuter.Stage.Name}";

        protected override Task<string> RunAsync(ILogger logger, CancellationToken cancellationToken) => this.stageExecuter.ExecuteAsync(logger, cancellationToken);
    }
}
