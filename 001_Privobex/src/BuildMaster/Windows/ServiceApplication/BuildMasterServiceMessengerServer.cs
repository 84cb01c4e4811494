/*
 * Receives control messages for the background service over a service messenger and routes each
 * message type to a handler. The handlers start task runners, report their status, reset cached
 * configuration, restart the service or query an agent's file system.
 * InitializeAndStartServiceMessenger must run first: it stores the task runner manager in shared
 * static state, creates the messenger, registers every handler and only then starts listening.
 * Handlers that launch work do not wait for it, so the sender gets no completion or failure
 * result. Outgoing messages go through SendMessage, which logs send failures instead of throwing
 * them.
 */
using System.Linq;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Execution;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Messaging;
using Privobex.BuildMaster.Windows.ServiceApplication.Issues;
using Privobex.Diagnostics;
using Privobex.IO;
using Privobex.ServiceMessaging;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    internal static class BuildMasterServiceMessengerServer
    {
        /// <summary>
        /// Set only by InitializeAndStartServiceMessenger. The handlers and SendMessage assume it
        /// is already set.
        /// </summary>
        private static ServiceMessenger messenger;
        /// <summary>
        /// Runners are started and looked up by their name string through this manager. It stays
        /// null until initialization, so RunExecuter fails if it is called before then.
        /// </summary>
        private static TaskRunnerManager ExecuterManager
        {
            get;
            set;
        }
        public static void InitializeAndStartServiceMessenger(string endpoint, TaskRunnerManager executerManager)
        {
            ExecuterManager = executerManager;
            // An empty or null endpoint selects the internal server. Otherwise a server is created
            // on the given endpoint and uses the configured key source.
            messenger = string.IsNullOrEmpty(endpoint) ? MessengerConfig.GetInternalServer() : ServiceMessenger.CreateServer(endpoint, MessengerConfig.GetKey);
            messenger.AddHandler<ReapplyConfigurationMessage>(HandleReapplyConfiguration);
            messenger.AddHandler<RunExecuterMessage>(HandleRunExecuter);
            messenger.AddHandler<EnableServiceLoggingMessage>(HandleEnableServiceLogging);
            // Two-type registrations are request/response handlers; the handler's return value is
            // the reply.
            messenger.AddHandler<GetExecutionStatusMessage, ActiveExecutionStatus>(HandleGetExecutionStatus);
            messenger.AddHandler<GetExecuterStatusMessage, TaskRunnerStatus[]>(HandleGetExecuterStatus);
            messenger.AddHandler<RecheckDatabaseConnectionMessage>(HandleRecheckDatabaseConnection);
            messenger.AddHandler<RunPromotionRequirementVerifierExecuterMessage>(HandleRunPromotionRequirementVerifierExecuter);
            messenger.AddHandler<RunIssueSourceExecutionMessage>(HandleRunIssueSourcePullExecuter);
            messenger.AddHandler<RunRepositoryMonitorMessage>(HandleRunRepositoryMonitorExecuter);
            messenger.AddHandler<RestartServiceMessage>(HandleRestartService);
            messenger.AddHandler<HeartbeatMessage>(HandleHeartbeatMessage);
            messenger.AddHandler<GetServerDriveInfosMessage, string[]>(HandleGetServerDriveInfos);
            messenger.AddHandler<GetServerFileSystemInfosMessage, SlimFileSystemInfo[]>(HandleGetServerFileSystemInfos);
            // Started only after all handlers are registered, so no incoming message arrives
            // before its handler exists.
            messenger.Start();
        }
        /// <summary>
        /// Does nothing if the messenger was never created.
        /// </summary>
        public static void StopServiceMessenger() => messenger?.Dispose();
        public static void SendMessage(ServiceMessage message)
        {
            if (message == null)
                throw new System.ArgumentNullException(nameof(message));

            // A failed send is logged as a warning and swallowed, so callers such as log
            // forwarding do not fail because of it. A null message is still rejected above.
            try
            {
                messenger.SendMessage(message);
            }
            catch (System.Exception ex)
            {
                Logger.Warning("Messenger send error: " + ex);
            }
        }
        public static void RunExecuter(string executerName)
        {
            RunExecuter(executerName, null);
        }
        public static void RunExecuter(string executerName, object arguments)
        {
            // The returned task is not awaited, so this returns as soon as the run is queued.
            ExecuterManager.RunOnceAsync(executerName, arguments);
        }
        private static void HandleReapplyConfiguration(ReapplyConfigurationMessage message)
        {
            BuildMasterConfig.InvalidateCache();
        }
        private static void HandleEnableServiceLogging(EnableServiceLoggingMessage message)
        {
            // Turns log forwarding on for one minute from now (see PipeMessenger). The client
            // keeps it on by sending this message again.
            PipeMessenger.KeepAlive();
        }
        private static void HandleRunExecuter(RunExecuterMessage message)
        {
            RunExecuter(message.Name, null);
        }
        private static void HandleRunPromotionRequirementVerifierExecuter(RunPromotionRequirementVerifierExecuterMessage message)
        {
            RunExecuter("Pipeline Stage Validator", message.BuildId);
        }
        private static void HandleRunIssueSourcePullExecuter(RunIssueSourceExecutionMessage message)
        {
            // The issue source pull runs on the thread pool, and its task is discarded, so its
            // errors are not observed here.
            Task.Run(
                new IssueSourceExecution
                {
                    IssueSourceId = message.IssueSourceId,
                    ApplicationId = message.ApplicationId,
                    ReleaseId = message.ReleaseId
                }.ExecuteAsync
                );
        }
        private static void HandleRunRepositoryMonitorExecuter(RunRepositoryMonitorMessage message)
        {
            ExecuterManager.RunOnceAsync("Repository Monitor", message.Id);
        }
        private static void HandleRestartService(RestartServiceMessage message)
        {
            BuildMasterService.Instance.Restart();
        }
        private static ActiveExecutionStatus HandleGetExecutionStatus(GetExecutionStatusMessage message)
        {
            try
            {
                // Any failure becomes a null reply rather than an error, whether the runner is
                // missing, of another type or its lookup throws.
                return ((ExecutionDispatcherRunner)ExecuterManager["Execution Dispatcher"]).GetExecutionStatus(message.ExecutionId);
            }
            catch
            {
                return null;
            }
        }
        private static TaskRunnerStatus[] HandleGetExecuterStatus(GetExecuterStatusMessage message)
        {
            return ExecuterManager.GetStatus().ToArray();
        }
        private static void HandleRecheckDatabaseConnection(RecheckDatabaseConnectionMessage message)
        {
            try
            {
                // Reads the first configuration row only to exercise the connection.
                DB.Context.Default.Configuration_GetValues().FirstOrDefault();
            }
            catch
            {
                // On any failure nothing is sent, so the absence of DatabaseOkMessage is the
                // failure signal.
                return;
            }

            messenger.SendMessage(new DatabaseOkMessage());
        }
        private static void HandleHeartbeatMessage(HeartbeatMessage _)
        {
            // do nothing
        }
        public static string[] HandleGetServerDriveInfos(GetServerDriveInfosMessage message)
        {
            using (var agent = BuildMasterAgent.Create(message.ServerId))
            {
                var exec = agent.TryGetService<Privobex.Agents.IRemoteMethodExecuter>();
                // Null when the agent offers no remote method service. The agent is disposed after
                // the call either way.
                return exec?.InvokeFunc(GetServerDriveInfosMessage.GetDriveNames);
            }
        }
        public static SlimFileSystemInfo[] HandleGetServerFileSystemInfos(GetServerFileSystemInfosMessage message)
        {
            using (var agent = BuildMasterAgent.Create(message.ServerId))
            {
                var exec = agent.GetService<Privobex.Agents.IFileOperationsExecuter>();

                var fs = exec?.GetFileSystemInfos(message.Path, MaskingContext.Default);
                // Directories are always kept; files are kept only when IncluseFiles is set. A
                // null listing stays null.
                return fs?
                    .Where(e => message.IncluseFiles || e is SlimDirectoryInfo)
                    .ToArray();
            }
        }
    }
}
