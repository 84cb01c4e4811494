using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    /// <summary>
    /// Creates a retention policy execution (mode "R") for each active policy that is due: inside
    /// its purge window and not run in the last day. The execution dispatcher then runs it.
    /// </summary>
    [DisplayName("Retention Policy")]
    [Description("Queues executions of retention policies that are due.")]
    internal sealed class RetentionPolicyRunner : Privobex.TaskRunnerWithLoupe
    {
        public override TimeSpan? TimedInterval => TimeSpan.FromMinutes(15);

        public override TimeSpan StartupDelay => TimeSpan.FromMinutes(5);

        protected override async Task RunAsync(System.Threading.CancellationToken cancellationToken, object arguments)
        {
            int created = 0;
            foreach (var policy in await DB.RetentionPolicies_GetDuePoliciesAsync())
            {
                cancellationToken.ThrowIfCancellationRequested();

                var executionId = await DB.RetentionPolicies_CreateExecutionAsync(policy.RetentionPolicy_Id);
                this.LogInformation($"Queued execution {executionId} for retention policy {policy.RetentionPolicy_Name ?? policy.RetentionPolicy_Id.ToString()}.");
                created++;
            }

            if (created > 0)
                BuildMasterServiceMessengerServer.RunExecuter("Execution Dispatcher");
        }
    }
}
