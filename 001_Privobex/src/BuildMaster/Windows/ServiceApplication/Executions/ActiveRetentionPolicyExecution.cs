using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions
{
    /// <summary>
    /// Runs a retention policy: purges the executions (L), builds (B) or releases (R) that match the
    /// policy's filters and that it does not keep, and logs how many were purged.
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

        protected override async Task<string> RunAsync(ILogger logger, CancellationToken cancellationToken)
        {
            logger.LogInformation($"Running retention policy \"{this.policy.RetentionPolicy_Name}\" (purge type {this.policy.PurgeType_Code}).");
            switch (this.policy.PurgeType_Code)
            {
                case "L":
                    logger.LogInformation($"Purged {await DB.RetentionPurge_PurgeExecutionsAsync(this.policy).ConfigureAwait(false)} execution(s) with their logs.");
                    break;
                case "B":
                    logger.LogInformation($"Purged {await DB.RetentionPurge_PurgeBuildsAsync(this.policy).ConfigureAwait(false)} build(s).");
                    break;
                case "R":
                    logger.LogInformation($"Purged {await DB.RetentionPurge_PurgeReleasesAsync(this.policy).ConfigureAwait(false)} release(s).");
                    break;
                default:
                    logger.LogInformation($"Nothing to purge: there is no data of purge type {this.policy.PurgeType_Code}.");
                    break;
            }
            return null;
        }
    }
}
