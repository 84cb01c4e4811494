using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Pipelines;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.PlanExecuter
{
    /// <summary>
    /// Runs a pipeline stage deployment: one deployment execution (mode B) for each target of the
    /// stage, queued for the dispatcher, then waits for them all to complete.
    /// </summary>
    public sealed class PipelineStageExecuter
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

        private PipelineStageExecuter(PipelineStageDeploymentExecutions_Extended execution, Pipeline pipeline, PipelineStage stage)
        {
            this.Execution = execution;
            this.Pipeline = pipeline;
            this.Stage = stage;
        }

        public PipelineStageDeploymentExecutions_Extended Execution { get; }
        public Pipeline Pipeline { get; }
        public PipelineStage Stage { get; }

        /// <summary>
        /// Returns null, with the reason logged, when the pipeline has no stage of the execution's
        /// stage name (ignoring case) or that stage has no target.
        /// </summary>
        public static PipelineStageExecuter Create(PipelineStageDeploymentExecutions_Extended execution, Pipeline pipeline, ILogger logger)
        {
            if (execution == null)
                throw new ArgumentNullException(nameof(execution));
            if (pipeline == null)
                throw new ArgumentNullException(nameof(pipeline));
            if (logger == null)
                throw new ArgumentNullException(nameof(logger));

            var stage = pipeline.Stages.FirstOrDefault(s => string.Equals(s.Name, execution.PipelineStage_Name, StringComparison.OrdinalIgnoreCase));
            if (stage == null)
            {
                logger.LogError($"Pipeline \"{pipeline.Name}\" does not have a stage named \"{execution.PipelineStage_Name}\".");
                return null;
            }
            if (stage.Targets.Count == 0)
            {
                logger.LogError($"Stage \"{stage.Name}\" of pipeline \"{pipeline.Name}\" has no targets.");
                return null;
            }

            return new PipelineStageExecuter(execution, pipeline, stage);
        }

        /// <summary>
        /// Queues the target deployments and returns the worst of their statuses (S, W or E).
        /// </summary>
        public async Task<string> ExecuteAsync(ILogger logger, CancellationToken cancellationToken)
        {
            var targetExecutionIds = new List<int>();
            using (var db = new DB.Context())
            {
                for (int i = 0; i < this.Stage.Targets.Count; i++)
                {
                    var target = this.Stage.Targets[i];
                    var id = await db.Executions_CreatePipelineStageTargetExecutionAsync(this.Execution.Execution_Id, target.EnvironmentName, target.PlanName, i).ConfigureAwait(false);
                    logger.LogInformation($"Deployment of build {this.Execution.Build_Number} to {target.EnvironmentName ?? "(no environment)"} queued as execution {id}.");
                    targetExecutionIds.Add(id);
                }
            }

            var statuses = new List<string>();
            foreach (var id in targetExecutionIds)
            {
                Executions_Extended exec;
                while ((exec = await DB.Executions_GetExecutionAsync(id).ConfigureAwait(false)) != null && exec.ExecutionRunState_Code != ExecutionRunState.Completed)
                    await Task.Delay(PollInterval, cancellationToken).ConfigureAwait(false);

                statuses.Add(exec?.ExecutionStatus_Code ?? ExecutionStatus.Error);
            }

            return statuses.Contains(ExecutionStatus.Error) ? ExecutionStatus.Error
                : statuses.Contains(ExecutionStatus.Warning) ? ExecutionStatus.Warning
                : ExecutionStatus.Normal;
        }
    }
}
