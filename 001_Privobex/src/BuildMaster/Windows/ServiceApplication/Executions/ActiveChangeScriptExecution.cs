/*
 * Runs one stored change script. The application's database connections are searched for the one
 * the execution names. Its provider is read back from the connection's stored configuration XML,
 * and the script text is sent through that provider. A missing connection, a missing provider and
 * a failing query are logged rather than thrown. RunAsync returns null, so the final status is the
 * worst level logged.
 */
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
    /// Runs a database change script against the database connection it names, through the
    /// connection's provider; a script the database refuses ends the execution with its error.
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

        protected override async Task<string> RunAsync(ILogger logger, CancellationToken cancellationToken)
        {
            logger.LogInformation($"Running change script \"{this.execution.Script_Name}\" against database \"{this.execution.Database_Name}\"...");

            // Names match regardless of case, so an execution naming "Main" uses a connection
            // called "MAIN"; when several match, the first one returned by the query wins.
            var connection = DB.DatabaseConnections_GetConnections(this.execution.Application_Id)
                .FirstOrDefault(c => string.Equals(c.DatabaseConnection_Name, this.execution.Database_Name, StringComparison.OrdinalIgnoreCase));
            if (connection == null)
            {
                logger.LogError($"Database connection \"{this.execution.Database_Name}\" was not found.");
                // Returning null after the logged error lets ActiveLoggedExecution end the run as
                // E.
                return null;
            }

            var provider = Persistence.DeserializeFromPersistedObjectXml<DatabaseConnection>(connection.DatabaseConnection_Configuration);
            // A null provider means the stored configuration could not be read back into a
            // provider, so the script is never sent.
            if (provider == null)
            {
                logger.LogError($"The database provider of connection \"{connection.DatabaseConnection_Name}\" is not installed; the script was not run.");
                return null;
            }

            // OperationCanceledException is kept out of the catch filter, so a cancel reaches
            // ActiveLoggedExecution.ExecuteAsync, which logs that the execution was canceled.
            try
            {
                await provider.ExecuteQueryAsync(this.execution.Script_Text, cancellationToken).ConfigureAwait(false);
                logger.LogInformation($"Change script \"{this.execution.Script_Name}\" ran.");
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                logger.LogError($"Change script \"{this.execution.Script_Name}\" failed: {ex.Message}");
            }

            return null;
        }
    }
}
