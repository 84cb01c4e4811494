/*
 * Builds the service's fixed set of task runners and adds two runners that it manages itself: a
 * heartbeat runner, and a failover detection runner that exists only in high-availability mode.
 * Create is the only way to get an instance. StartHeartBeatTaskRunner starts the extra runners,
 * and StopDispatchersAsync stops whichever of them were created together with the base class's
 * runners.
 */
using System.Linq;
using System.Threading.Tasks;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    internal sealed class BuildMasterTaskRunnerManager : TaskRunnerManager
    {
        private FailoverDetectionRunner failOverTask;
        private ServiceHeartbeatRunner heartbeatTask;

        private BuildMasterTaskRunnerManager(params TaskRunner[] taskRunners) : base(taskRunners)
        {
        }
        /// <summary>
        /// Re-read from configuration on every access rather than cached.
        /// </summary>
        public override bool HighAvailabilityMode => BuildMasterConfig.Service.HighAvailabilityMode;

        public static BuildMasterTaskRunnerManager Create()
        {
            // Ten runners are handed to the base manager, which owns their dispatching.
            return new BuildMasterTaskRunnerManager(
                new EventListenerRunner(),
                new ServerCheckerRunner(),
                new ExecutionDispatcherRunner(),
                new UpdateCheckerRunner(),
                new InfrastructureSyncRunner(),
                new PipelineStageValidatorRunner(),
                new RepositoryMonitorRunner(),
                new ScheduledPromotionRunner(),
                new SystemExecutionPurgeRunner(),
                new RetentionPolicyRunner()
            );
        }

        public void StartHeartBeatTaskRunner()
        {
            this.heartbeatTask = new ServiceHeartbeatRunner();
            this.heartbeatTask.StartDispatcher();

            if (BuildMasterConfig.Service.HighAvailabilityMode)
            {
                // The failover runner receives this manager, so it can act on the other runners.
                this.failOverTask = new FailoverDetectionRunner(this);
                this.failOverTask.StartDispatcher();
            }
        }
        public override Task StopDispatchersAsync()
        {
            // A runner that was never created gives a null task, which is filtered out. Outside
            // high-availability mode that is the failover runner; before StartHeartBeatTaskRunner
            // it is both.
            var waits = new[]
            {
                this.failOverTask?.StopDispatcherAsync(),
                this.heartbeatTask?.StopDispatcherAsync()
            }.Where(t => t != null).ToList();

            waits.Add(base.StopDispatchersAsync());

            // Completes only when the extra runners and all base runners have stopped.
            return Task.WhenAll(waits);
        }
    }
}
