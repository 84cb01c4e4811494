/*
 * Reads the work stored with a manual execution back from its configuration XML and dispatches on
 * the work's type. Each known type runs with the execution's logger, and an unknown or missing one
 * is logged as an error. Apart from the config file deployment, every path returns null, so the
 * execution ends with the worst level logged. Exceptions thrown by the work reach
 * ActiveLoggedExecution, which logs them and ends the execution as E.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Applications.ImportExport;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Extensibility.ManualExecutions;
using Privobex.BuildMaster.Windows.ServiceApplication.Issues;
using Privobex.Diagnostics;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions
{
    /// <summary>
    /// Runs a manual (general) execution: the work stored with it as persisted object XML is read
    /// back and run, logging into the execution's log.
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

        protected override async Task<string> RunAsync(ILogger logger, CancellationToken cancellationToken)
        {
            var work = Persistence.DeserializeFromPersistedObjectXml<object>(this.execution.ManualExecution_Configuration, true);
            // Cases are tested in order and the first matching type runs; a null work matches none
            // and falls to default.
            switch (work)
            {
                case ImportApplicationExecution import:
                    import.Execute(logger);
                    break;
                case ExportApplicationExecution export:
                    export.Execute(logger);
                    break;
                case CloneApplicationExecution clone:
                    clone.Execute(logger);
                    break;
                case ImportInfrastructureExecution infrastructure:
                    infrastructure.Execute(logger);
                    break;
                case DeployConfigFileExecution deploy:
                    // A false result ends the execution as E even when nothing was logged as an
                    // error.
                    return deploy.Execute(logger, this.ExecutionId) ? null : ExecutionStatus.Error;
                case UpgradeAgentExecution upgrade:
                    // A null server list is treated as empty, so nothing is done and nothing is
                    // logged.
                    foreach (var serverId in upgrade.ServerIds ?? new int[0])
                    {
                        logger.LogInformation($"Upgrading the agent of server {serverId} from {upgrade.SourceUrl}...");
                        // Each server has its own try, so when one server's agent can't be
                        // created, the failure is logged and the loop goes on to the next server.
                        try
                        {
                            using (await BuildMasterAgent.CreateAsync(serverId).ConfigureAwait(false))
                                logger.LogError($"The agent of server {serverId} offers no upgrade.");
                        }
                        catch (Exception ex)
                        {
                            logger.LogError($"The agent of server {serverId} was not upgraded: {ex.Message}");
                        }
                    }
                    break;
                case IssueSourceExecution issues:
                    logger.LogInformation($"Pulling the issues of issue source {issues.IssueSourceId}...");
                    await issues.ExecuteAsync().ConfigureAwait(false);
                    break;
                default:
                    // Reports the stored type's full name, or "no work stored" when the XML gave
                    // back null.
                    logger.LogError($"Manual execution type \"{this.execution.ExecutionType_Name}\" ({work?.GetType().FullName ?? "no work stored"}) can't be run.");
                    break;
            }

            return null;
        }
    }
}
