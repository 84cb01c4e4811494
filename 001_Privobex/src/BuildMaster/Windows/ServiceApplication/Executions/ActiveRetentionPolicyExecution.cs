using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions
{
    /// <summary>
    /// Runs a retention policy: purges the executions (L), builds (B) or releases (R) that match the
    /// policy's filters and that it does not keep, and logs how many were purged. A simulation logs
    /// how many would be, and deletes nothing (the purge is rolled back).
    /// </summary>
    internal sealed class ActiveRetentionPolicyExecution : ActiveLoggedExecution
    {
        private readonly RetentionPolicies_Extended policy;
        private readonly bool simulation;

        public ActiveRetentionPolicyExecution(RetentionPolicyExecutions execution, RetentionPolicies_Extended policy)
            : base(execution.Execution_Id)
        {
            this.policy = policy;
            this.simulation = execution.Simulation_Indicator;
        }

        public override string Description => $"Retention policy execution ({this.ExecutionId}) of {this.policy.RetentionPolicy_Name}";

        protected override async Task<string> RunAsync(ILogger logger, CancellationToken cancellationToken)
        {
            logger.LogInformation($"Running retention policy \"{this.policy.RetentionPolicy_Name}\" (purge type {this.policy.PurgeType_Code}){(this.simulation ? " as a simulation: nothing is deleted" : "")}.");
            var purged = this.simulation ? "Would purge" : "Purged";
            using (var db = new DB.Context(true))
            {
                switch (this.policy.PurgeType_Code)
                {
                    case "L":
                        logger.LogInformation($"{purged} {await db.RetentionPurge_PurgeExecutionsAsync(this.policy).ConfigureAwait(false)} execution(s) with their logs.");
                        break;
                    case "B":
                        logger.LogInformation($"{purged} {await db.RetentionPurge_PurgeBuildsAsync(this.policy).ConfigureAwait(false)} build(s).");
                        break;
                    case "R":
                        logger.LogInformation($"{purged} {await db.RetentionPurge_PurgeReleasesAsync(this.policy).ConfigureAwait(false)} release(s).");
                        break;
                    default:
                        logger.LogInformation($"Nothing to purge: there is no data of purge type {this.policy.PurgeType_Code}.");
                        break;
                }
                if (!this.simulation)
                    db.CommitTransaction();
            }
            return null;
        }
    }
}
