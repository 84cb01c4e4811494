using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Execution;
using Privobex.BuildMaster.Windows.ServiceApplication.Executions;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    /// <summary>
    /// Every few seconds, starts each pending execution whose start date has come, oldest first:
    /// it is marked executing, built by ActiveExecution.CreateAsync and run in the background; its
    /// log and final status go to the database. Running executions are kept for GetExecutionStatus,
    /// and stopped when they are canceled.
    /// </summary>
    [DisplayName("Execution Dispatcher")]
    [Description("Starts pending executions and runs them to their end.")]
    internal sealed class ExecutionDispatcherRunner : Privobex.TaskRunnerWithLoupe
    {
        private const int MaxPendingPerRun = 1000;
        private readonly ConcurrentDictionary<int, ActiveExecution> activeExecutions = new ConcurrentDictionary<int, ActiveExecution>();

        public override TimeSpan? TimedInterval => TimeSpan.FromSeconds(5);

        /// <summary>
        /// The status of a running execution, or null when this service is not running it.
        /// </summary>
        public ActiveExecutionStatus GetExecutionStatus(int executionId)
        {
            return this.activeExecutions.TryGetValue(executionId, out var execution) ? execution.GetStatus() : null;
        }

        /// <summary>
        /// Starts the pending executions; the task completes when they are started, not when they end,
        /// so that the next run can start the executions they queue (a stage's target deployments).
        /// </summary>
        protected override async Task RunAsync(System.Threading.CancellationToken cancellationToken, object arguments)
        {
            // Running executions that were canceled (the CanceledOn_Date a user's cancel sets) are stopped.
            foreach (var active in this.activeExecutions)
            {
                if (DB.Executions_GetExecution(active.Key)?.CanceledOn_Date != null)
                {
                    try
                    {
                        active.Value.Cancel();
                    }
                    catch (ObjectDisposedException)
                    {
                        // it ended meanwhile
                    }
                }
            }

            var pending = DB.Executions_GetExecutions(MaxPendingPerRun, ExecutionRunState.Pending, null)
                .Where(e => e.Start_Date.ToUniversalTime() <= DateTime.UtcNow)
                .OrderBy(e => e.Execution_Id)
                .ToList();

            var running = pending.Select(exec => this.StartAsync(exec)).ToList();
            await Task.WhenAll(running).ConfigureAwait(false);
        }

        private async Task StartAsync(Data.Tables.Executions_Extended exec)
        {
            // Another node (or an earlier run) may have started it already.
            if (!await DB.Executions_BeginExecutionAsync(exec.Execution_Id).ConfigureAwait(false))
                return;

            ActiveExecution execution;
            try
            {
                execution = await ActiveExecution.CreateAsync(exec).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                this.LogError($"Execution {exec.Execution_Id} could not be started: {ex.Message}");
                await DB.Executions_CompleteExecutionAsync(exec.Execution_Id, ExecutionStatus.Error).ConfigureAwait(false);
                return;
            }

            this.activeExecutions[exec.Execution_Id] = execution;
            this.LogDebug($"Running {execution.Description}...");
            _ = this.RunToEndAsync(exec.Execution_Id, execution);
        }

        private async Task RunToEndAsync(int executionId, ActiveExecution execution)
        {
            try
            {
                await Task.Run(execution.ExecuteAsync).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                this.LogError($"{execution.Description} failed: {ex.Message}");
            }
            finally
            {
                this.activeExecutions.TryRemove(executionId, out _);
                execution.Dispose();
            }
        }
    }
}
