using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.RepositoryMonitors;
using Privobex.Diagnostics;
using Privobex.Extensibility.RepositoryMonitors;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    /// <summary>
    /// Checks the active repository monitors (or the one whose id is passed) for new commits and
    /// records each check; a scheduled job is run (a build trigger execution is queued) when its
    /// interval has passed since it last ran, or when it is the one passed. Stand-in: source control
    /// servers can't be reached, so no branch changes are found and no build is triggered.
    /// </summary>
    [DisplayName("Repository Monitor")]
    [Description("Checks monitored source repositories for new commits and triggers builds.")]
    internal sealed class RepositoryMonitorRunner : Privobex.TaskRunnerWithLoupe
    {
        public override TimeSpan? TimedInterval => TimeSpan.FromMinutes(1);

        public override TimeSpan StartupDelay => TimeSpan.FromSeconds(60);

        protected override async Task RunAsync(System.Threading.CancellationToken cancellationToken, object arguments)
        {
            List<RepositoryMonitors_Extended> monitors;
            if (arguments is int id)
                monitors = (await DB.RepositoryMonitors_GetRepositoryMonitorAsync(id)).RepositoryMonitors_Extended;
            else
                monitors = await DB.RepositoryMonitors_GetRepositoryMonitorsAsync(true);

            foreach (var monitor in monitors)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var result = "No source control server can be reached; no new commits found.";
                if (Persistence.DeserializeFromPersistedObjectXml<RepositoryMonitor>(monitor.RepositoryMonitor_Configuration) is ScheduledJobMonitor job)
                {
                    // half a run's interval early, so that a job of every minute runs on each run
                    if (!(arguments is int) && monitor.LastChecked_Date?.ToUniversalTime().AddMinutes(job.IntervalMinutes) > DateTime.UtcNow.AddSeconds(30))
                        continue;
                    result = $"Execution {await DB.RepositoryMonitors_CreateExecutionAsync(monitor.RepositoryMonitor_Id)} queued.";
                }
                await DB.RepositoryMonitors_RecordCheckAsync(monitor.RepositoryMonitor_Id, result);
                this.LogDebug($"Repository monitor \"{monitor.RepositoryMonitor_Name}\": {result}");
            }
        }
    }
}
