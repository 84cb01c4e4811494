using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Variables;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;
using Privobex.ExecutionEngine.Parser;

namespace Privobex.BuildMaster.PlanExecuter
{
    /// <summary>
    /// Runs a pipeline stage deployment: its pre- and post-deployment steps, and one deployment
    /// execution (mode B) for each target of the stage, queued for the dispatcher, waited for.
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
        /// Runs the stage's pre-deployment steps, then (unless they failed) deploys its targets, all at
        /// once or, in Sequential mode, each after the previous one has ended; then runs the
        /// post-deployment steps for that outcome (those with RunOnFail when it failed, the others when
        /// not). After a successful deployment to the pipeline's final stage it applies the pipeline's
        /// post-deployment options, and it queues the stage's post-deployment event listeners that wait
        /// for DEPCMP (and BLDDEP when the build was marked deployed), with this deployment's application, release
        /// and build. Returns the worst status (S, W or E).
        /// </summary>
        public async Task<string> ExecuteAsync(ILogger logger, CancellationToken cancellationToken)
        {
            var statuses = new List<string> { await this.RunStepsAsync(this.Stage.PreDeploymentSteps, logger, cancellationToken).ConfigureAwait(false) };
            var targetExecutionIds = new List<int>();
            using (var db = new DB.Context())
            {
                for (int i = 0; statuses[0] != ExecutionStatus.Error && i < this.Stage.Targets.Count; i++)
                {
                    var target = this.Stage.Targets[i];
                    var id = await db.Executions_CreatePipelineStageTargetExecutionAsync(this.Execution.Execution_Id, target.EnvironmentName, target.PlanName, i).ConfigureAwait(false);
                    logger.LogInformation($"Deployment of build {this.Execution.Build_Number} to {target.EnvironmentName ?? "(no environment)"} queued as execution {id}.");
                    if (this.Stage.TargetExecutionMode == TargetExecutionMode.Sequential)
                        statuses.Add(await WaitForAsync(id, cancellationToken).ConfigureAwait(false));
                    else
                        targetExecutionIds.Add(id);
                }
            }

            foreach (var id in targetExecutionIds)
                statuses.Add(await WaitForAsync(id, cancellationToken).ConfigureAwait(false));

            bool failed = statuses.Contains(ExecutionStatus.Error);
            statuses.Add(await this.RunStepsAsync(this.Stage.PostDeploymentSteps.Where(s => s.RunOnFail == failed).Select(s => s.Script), logger, cancellationToken).ConfigureAwait(false));

            bool deployed = !failed && this.Pipeline.TryGetNextStage(this.Stage) == null && this.ApplyPostDeploymentOptions(logger);
            var events = deployed ? new[] { "DEPCMP", "BLDDEP" } : new[] { "DEPCMP" };
            foreach (var listener in this.Stage.PostDeploymentEventListeners.Where(l => l.GetEventTypes().Intersect(events).Any()))
            {
                var id = await DB.Executions_CreateEventListenerExecutionAsync(null, null, PrivobexLib.UTF8Encoding.GetBytes(listener.GetPlanText() ?? string.Empty), this.Execution.Execution_Id).ConfigureAwait(false);
                logger.LogInformation($"Post-deployment event listener queued as execution {id}.");
            }

            return Worst(statuses);
        }

        private static async Task<string> WaitForAsync(int executionId, CancellationToken cancellationToken)
        {
            Executions_Extended exec;
            while ((exec = await DB.Executions_GetExecutionAsync(executionId).ConfigureAwait(false)) != null && exec.ExecutionRunState_Code != ExecutionRunState.Completed)
                await Task.Delay(PollInterval, cancellationToken).ConfigureAwait(false);

            return exec?.ExecutionStatus_Code ?? ExecutionStatus.Error;
        }

        private static string Worst(List<string> statuses) => statuses.Contains(ExecutionStatus.Error) ? ExecutionStatus.Error
            : statuses.Contains(ExecutionStatus.Warning) ? ExecutionStatus.Warning
            : ExecutionStatus.Normal;

        /// <summary>
        /// Runs the steps' OtterScript in turn in this execution, with the variables its targets see
        /// (those given to the stage deployment, then the stage's and the pipeline's), and returns its status.
        /// The values the steps set ("Set stage variable") are given to the stage deployment, so that its
        /// targets and its later steps see them.
        /// </summary>
        private async Task<string> RunStepsAsync(IEnumerable<string> steps, ILogger logger, CancellationToken cancellationToken)
        {
            var text = string.Join(Environment.NewLine, steps);
            if (string.IsNullOrWhiteSpace(text))
                return ExecutionStatus.Normal;

            var compilation = Compiler.CompileText(text);
            if (compilation.Script == null)
            {
                logger.LogError($"Error processing the steps of stage \"{this.Stage.Name}\": " + string.Join(Environment.NewLine, compilation.Errors));
                return ExecutionStatus.Error;
            }

            var given = await DB.Executions_GetExecutionVariablesAsync(this.Execution.Execution_Id).ConfigureAwait(false);
            var variables = BuildMasterVariableEvaluationContext.ForExecution(this.Execution, given, this.Pipeline, this.Stage);

            var executer = new ExecuterThread(compilation.Script, logger, ExtensionsManager.CreateOperation, variables);
            var result = await executer.ExecuteAsync(cancellationToken).ConfigureAwait(false);
            var set = executer.Variables.Where(v => v.Key.Type == RuntimeValueType.Scalar).Select(v => new KeyValuePair<string, string>(v.Key.Name, v.Value.AsString())).ToList();
            if (set.Count > 0)
                await DB.Executions_SetExecutionVariablesAsync(this.Execution.Execution_Id, set).ConfigureAwait(false);
            return result == ExecuterStatus.Error ? ExecutionStatus.Error : result == ExecuterStatus.Warning ? ExecutionStatus.Warning : ExecutionStatus.Normal;
        }

        /// <summary>
        /// The pipeline's post-deployment options, after the build was deployed to its final stage: marks
        /// the build and its release deployed, cancels the application's earlier active releases, and
        /// creates the release numbered after this one (its final part incremented) when there is none.
        /// Returns whether the build was marked deployed.
        /// </summary>
        private bool ApplyPostDeploymentOptions(ILogger logger)
        {
            var options = this.Pipeline.PostDeploymentOptions;
            using (var db = new DB.Context(true))
            {
                if (options.DeployRelease)
                {
                    db.Builds_DeployBuild(this.Execution.Build_Id.Value);
                    logger.LogInformation($"Build {this.Execution.Build_Number} marked as deployed, with release {this.Execution.Release_Number}.");
                }

                var release = db.Releases_GetReleaseSlimById(this.Execution.Release_Id);
                if (release != null && options.CancelReleases)
                {
                    foreach (var earlier in db.Releases_GetReleasesSlim(release.Application_Id, "Active").Where(r => r.Release_Sequence < release.Release_Sequence))
                    {
                        db.Releases_CancelRelease(release.Application_Id, earlier.Release_Number, $"Release {release.Release_Number} was deployed.");
                        logger.LogInformation($"Release {earlier.Release_Number} cancelled.");
                    }
                }

                var parts = release?.Release_Number.Split('.');
                if (release != null && options.CreateRelease && long.TryParse(parts[parts.Length - 1], out var last))
                {
                    parts[parts.Length - 1] = (last + 1).ToString();
                    var next = string.Join(".", parts);
                    if (db.Releases_GetReleaseSlim(release.Application_Id, next) == null)
                    {
                        db.Releases_CreateOrUpdateRelease(release.Application_Id, next, release.Pipeline_Name);
                        logger.LogInformation($"Release {next} created.");
                    }
                }

                db.CommitTransaction();
            }
            return options.DeployRelease;
        }
    }
}
