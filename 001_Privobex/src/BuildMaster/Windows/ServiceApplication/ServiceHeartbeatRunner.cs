/*
 * Runs one step per task run: it awaits ClusterNodeConfiguration.GetOrUpdateServiceId with true,
 * and it sets a fixed five-minute TimedInterval.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    [DisplayName("Service Heartbeat")]
    [Description("Periodically pings the BuildMaster database to verify connectivity.")]
    internal sealed class ServiceHeartbeatRunner : Privobex.TaskRunnerWithLoupe
    {
        /// <summary>
        /// A fixed five minutes; StartupDelay is not overridden here, so the base value applies.
        /// </summary>
        public override TimeSpan? TimedInterval => TimeSpan.FromMinutes(5);

        protected override async Task RunAsync(System.Threading.CancellationToken cancellationToken, object arguments)
        {
            await ClusterManagement.ClusterNodeConfiguration.GetOrUpdateServiceId(true);
        }
    }
}
