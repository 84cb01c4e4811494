/*
 * Each run writes a debug log line, then starts the database purge of system executions, passing
 * the configured count of recent executions to keep; the first run comes after a one-hour startup
 * delay.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    [DisplayName("System Execution Cleanup")]
    [Description("Purges old system executions (retention policy, build trigger, and general/manual) based on configured settings.")]
    internal sealed class SystemExecutionPurgeRunner : Privobex.TaskRunnerWithLoupe
    {
        public override TimeSpan? TimedInterval => TimeSpan.FromHours(24);

        /// <summary>
        /// Unlike the heartbeat runner, this overrides StartupDelay, setting one hour against a
        /// 24-hour interval.
        /// </summary>
        public override TimeSpan StartupDelay => TimeSpan.FromHours(1);

        protected override Task RunAsync(System.Threading.CancellationToken cancellationToken, object arguments)
        {
            this.LogDebug("Purging executions...");
            // The task is returned, not awaited, so any exception from the purge reaches the
            // caller of RunAsync instead of being handled here.
            return DB.Executions_PurgeSystemExecutionsAsync(BuildMasterConfig.Retention.KeepLastSystemExecutionCount);
        }
    }
}
