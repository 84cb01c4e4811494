using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions
{
    /// <summary>
    /// Runs a database change script. Database connections are not written yet: the run logs the
    /// script and fails.
    /// </summary>
    internal sealed class ActiveChangeScriptExecution : ActiveLoggedExecution
    {
        private readonly DatabaseChangeScriptExecutions_Extended execution;

        public ActiveChangeScriptExecution(DatabaseChangeScriptExecutions_Extended execution)
            : base(execution.Execution_Id)
        {
            this.execution = execution;
        }

        public override string Description => $"Database change script execution ({this.ExecutionId})";

        protected override Task<string> RunAsync(ILogger logger, CancellationToken cancellationToken)
        {
            logger.LogError($"Change script \"{this.execution.Script_Name}\" was not run against \"{this.execution.Database_Name}\": no database connection is available.");
            return Task.FromResult<string>(null);
        }
    }
}
