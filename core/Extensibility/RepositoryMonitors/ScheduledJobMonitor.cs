using System.ComponentModel;
using Privobex.Extensibility.RepositoryMonitors;

namespace Privobex.BuildMaster.Extensibility.RepositoryMonitors
{
    /// <summary>
    /// A repository monitor that watches no repository: a job that runs its OtterScript script (or,
    /// for an application, creates a build) every <see cref="IntervalMinutes"/>, when the repository
    /// monitor runner triggers it. The pages show it as a scheduled job.
    /// </summary>
    [DisplayName("Scheduled Job")]
    [Description("Runs an OtterScript script, or creates a build of the application, on a schedule.")]
    [RepositoryMonitorProperties(UseScheduleUI = true)]
    public sealed class ScheduledJobMonitor : RepositoryMonitor
    {
        [DisplayName("Run every (minutes)")]
        [Description("The job runs when this many minutes have passed since it last ran.")]
        public int IntervalMinutes { get; set; } = 60;
    }
}
