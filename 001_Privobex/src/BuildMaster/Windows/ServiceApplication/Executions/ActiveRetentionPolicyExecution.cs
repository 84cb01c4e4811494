using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions
{
    /// <summary>
    /// Runs a retention policy. Purging is not written yet: the run logs the policy and fails.
    /// </summary>
    internal sealed class ActiveRetentionPolicyExecution : ActiveLoggedExecution
    {
        private readonly RetentionPolicies_Extended policy;

        public ActiveRetentionPolicyExecution(RetentionPolicyExecutions execution, RetentionPolicies_Extended policy)
            : base(execution.Execution_Id)
        {
            this.policy = policy;
        }

        public override string Description => $"Retention policy execution ({this.ExecutionId}) of {this.policy.RetentionPolicy_Name}";

        protected override Task<string> RunAsync(ILogger logger, CancellationToken cancellationToken)
        {
            logger.LogError($"Retention policy \"{this.policy.RetentionPolicy_Name}\" (purge type {this.policy.PurgeType_Code}) was not run: purging is not available in this version.");
            return Task.FromResult<string>(null);
        }
    }
}
