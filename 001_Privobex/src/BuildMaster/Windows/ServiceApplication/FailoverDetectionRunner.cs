using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.ClusterManagement;
using Privobex.BuildMaster.Data;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    /// <summary>
    /// In high availability mode, every Service.FailoverHeartbeat seconds: refreshes this node's
    /// heartbeat, then applies the stale-node rule over ClusterNodes: when the primary service node
    /// has not sent a heartbeat for Service.FailoverStaleTimer minutes, this node becomes primary.
    /// Only the primary node runs the manager's task runners.
    /// </summary>
    [DisplayName("Failover Detection")]
    [Description("Detects a stale primary service node and takes its place.")]
    internal sealed class FailoverDetectionRunner : Privobex.TaskRunnerWithLoupe
    {
        private readonly TaskRunnerManager manager;

        public FailoverDetectionRunner(TaskRunnerManager manager)
        {
            this.manager = manager ?? throw new ArgumentNullException(nameof(manager));
        }

        public override TimeSpan? TimedInterval => TimeSpan.FromSeconds(Math.Max(1, BuildMasterConfig.Service.FailoverHeartbeat));

        protected override async Task RunAsync(System.Threading.CancellationToken cancellationToken, object arguments)
        {
            if (!this.manager.HighAvailabilityMode)
                return;

            var nodeId = await ClusterNodeConfiguration.GetOrUpdateServiceId(true);
            if (nodeId == null)
                return;

            bool primary = await DB.ClusterNodes_CheckPrimaryAsync(nodeId.Value, BuildMasterConfig.Service.FailoverStaleTimer);
            if (primary)
            {
                if (this.manager.TaskRunners.Any(r => !r.IsDispatcherRunning))
                {
                    this.LogInformation($"This node ({ClusterNodeConfiguration.NodeName}) is the primary service node; starting task runners.");
                    this.manager.StartDispatchers();
                }
            }
            else if (this.manager.TaskRunners.Any(r => r.IsDispatcherRunning))
            {
                this.LogWarning($"Another service node is primary; this node ({ClusterNodeConfiguration.NodeName}) stops its task runners.");
                await Task.WhenAll(this.manager.TaskRunners.Select(r => r.StopDispatcherAsync()));
            }
        }
    }
}
