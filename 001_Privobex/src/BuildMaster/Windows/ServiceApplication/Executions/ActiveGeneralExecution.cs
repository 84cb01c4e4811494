using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions
{
    /// <summary>
    /// Runs a manual (general) execution of the type it names. No manual execution types are
    /// written yet: the run logs the type and fails.
    /// </summary>
    internal sealed class ActiveGeneralExecution : ActiveLoggedExecution
    {
        private readonly ManualExecutions_Extended execution;

        public ActiveGeneralExecution(ManualExecutions_Extended execution)
            : base(execution.Execution_Id)
        {
            this.execution = execution;
        }

        public override string Description => $"{this.execution.ExecutionType_Name} ({this.ExecutionId})";

        protected override Task<string> RunAsync(ILogger logger, CancellationToken cancellationToken)
        {
            logger.LogError($"Manual execution type \"{this.execution.ExecutionType_Name}\" is not available.");
            return Task.FromResult<string>(null);
        }
    }
}
