using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    /// <summary>
    /// When infrastructure sync is enabled, synchronizes servers, roles and environments from the
    /// BuildMaster/Otter host named by the configured secure resource. Stand-in: that host is a
    /// server this program can't reach, so nothing is synchronized; each
    /// attempt is logged.
    /// </summary>
    [DisplayName("Infrastructure Sync")]
    [Description("Synchronizes servers, roles, and environments from an external BuildMaster or Otter instance.")]
    internal sealed class InfrastructureSyncRunner : Privobex.TaskRunnerWithLoupe
    {
        public override TimeSpan? TimedInterval => TimeSpan.FromMinutes(15);

        public override TimeSpan StartupDelay => TimeSpan.FromMinutes(1);

        protected override Task RunAsync(System.Threading.CancellationToken cancellationToken, object arguments)
        {
            if (!BuildMasterConfig.InfrastructureSync.Enabled)
                return Task.CompletedTask;

            var resourceName = BuildMasterConfig.InfrastructureSync.SecureResourceName;
            if (string.IsNullOrWhiteSpace(resourceName))
            {
                this.LogWarning("Infrastructure sync is enabled but no secure resource is configured; nothing to synchronize.");
                return Task.CompletedTask;
            }

            this.LogWarning($"Infrastructure sync{(BuildMasterConfig.InfrastructureSync.DryRun ? " (dry run)" : "")}: the host of secure resource \"{resourceName}\" can't be reached (no server); nothing was synchronized.");
            return Task.CompletedTask;
        }
    }
}
