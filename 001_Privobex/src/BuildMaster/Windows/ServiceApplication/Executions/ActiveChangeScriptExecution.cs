// Stand-in: database servers that change scripts run against (the providers of database connections,
// from extensions) are outside servers this program does not reach: the run finds the script's
// connection and its provider, logs them and fails without running the script.
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Diagnostics;
using Privobex.Extensibility.DatabaseConnections;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions
{
    /// <summary>
    /// Runs a database change script against the database connection it names.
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
            logger.LogInformation($"Running change script \"{this.execution.Script_Name}\" against database \"{this.execution.Database_Name}\"...");

            var connection = DB.DatabaseConnections_GetConnections(this.execution.Application_Id)
                .FirstOrDefault(c => string.Equals(c.DatabaseConnection_Name, this.execution.Database_Name, StringComparison.OrdinalIgnoreCase));
            if (connection == null)
            {
                logger.LogError($"Database connection \"{this.execution.Database_Name}\" was not found.");
                return Task.FromResult<string>(null);
            }

            var provider = Persistence.DeserializeFromPersistedObjectXml<DatabaseConnection>(connection.DatabaseConnection_Configuration);
            if (provider == null)
                logger.LogError($"The database provider of connection \"{connection.DatabaseConnection_Name}\" is not installed; the script was not run.");
            else
                logger.LogError($"Database connection \"{connection.DatabaseConnection_Name}\" ({provider.GetType().Name}) is a database server this program does not reach; the script was not run.");

            return Task.FromResult<string>(null);
        }
    }
}
