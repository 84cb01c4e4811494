using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Messaging;
using Privobex.Diagnostics;
using Privobex.IO;
using Privobex.ServiceMessaging;

namespace Privobex.BuildMaster
{
    /// <summary>
    /// The state of the BuildMaster service as the web application sees it: running when it answers
    /// its messenger.
    /// </summary>
    public enum ExtendedServiceStatus
    {
        Stopped,
        Running
    }

    public sealed class ServiceStatusInfo
    {
        public ServiceStatusInfo(ExtendedServiceStatus status, string errorText)
        {
            this.Status = status;
            this.ErrorText = errorText;
        }

        public ExtendedServiceStatus Status { get; }
        /// <summary>
        /// The last error the service reported (its database connection error), if any.
        /// </summary>
        public string ErrorText { get; }
    }

    /// <summary>
    /// The web application's client of the service messenger: it sends the service its commands and
    /// questions, and keeps the log lines the service forwards for the pages that subscribed to them.
    /// </summary>
    public static class BuildMasterServiceMessenger
    {
        private static readonly TimeSpan SubscriptionTimeout = TimeSpan.FromMinutes(1);
        private static readonly object messengerLock = new object();
        private static readonly ConcurrentDictionary<Guid, LogSubscription> subscriptions = new ConcurrentDictionary<Guid, LogSubscription>();
        private static ServiceMessenger messenger;
        private static volatile string lastErrorText;

        /// <summary>
        /// In high availability or load balancing mode, a client of every service node; otherwise a
        /// client of the configured endpoint (the machine's own endpoint when none is configured).
        /// </summary>
        public static ServiceMessenger Messenger
        {
            get
            {
                lock (messengerLock)
                {
                    if (messenger == null)
                    {
                        var m = CreateMessenger();
                        m.AddHandler<ServiceLogMessage>(HandleServiceLog);
                        m.AddHandler<DatabaseConnectionErrorMessage>(e => lastErrorText = e.ErrorMessage);
                        m.AddHandler<DatabaseOkMessage>(_ => lastErrorText = null);
                        messenger = m;
                    }

                    return messenger;
                }
            }
        }

        public static string ServiceName => BuildMasterConfig.Service.Name;
        /// <summary>
        /// The service runs in the program that hosts this web application; the web application can't
        /// start or stop it (only restart it through its messenger).
        /// </summary>
        public static bool CanStart => false;
        public static bool CanStop => false;

        public static ExtendedServiceStatus GetStatus() => GetStatusAsync().GetAwaiter().GetResult().Status;
        public static async Task<ServiceStatusInfo> GetStatusAsync()
        {
            try
            {
                await Messenger.SendMessageWithResponseAsync<object>(new HeartbeatMessage()).ConfigureAwait(false);
                return new ServiceStatusInfo(ExtendedServiceStatus.Running, lastErrorText);
            }
            catch (Exception ex)
            {
                return new ServiceStatusInfo(ExtendedServiceStatus.Stopped, lastErrorText ?? ex.Message);
            }
        }

        public static void Start() => throw new NotSupportedException("The BuildMaster service is started by the program that hosts it (BuildMaster.Service.exe run).");
        public static void Stop() => throw new NotSupportedException("The BuildMaster service is stopped by the program that hosts it (BuildMaster.Service.exe run).");
        public static void Restart() => Messenger.SendMessage(new RestartServiceMessage());
        public static void RestartService() => Restart();

        /// <summary>Tells the service to read its configuration again (after settings were saved).</summary>
        public static void ReapplyConfiguration() => Send(new ReapplyConfigurationMessage());
        public static void RunExecuter(string name) => Send(new RunExecuterMessage(name));
        public static void RunPromotionRequirementVerifierExecuter(int? buildId) => Send(new RunPromotionRequirementVerifierExecuterMessage(buildId));
        public static void RunRepositoryMonitorExecuter(int? repositoryMonitorId) => Send(new RunRepositoryMonitorMessage(repositoryMonitorId));
        public static void RunIssuePullExecuter(int? issueSourceId = null, int? applicationId = null, int? releaseId = null) => Send(new RunIssueSourceExecutionMessage(issueSourceId, applicationId, releaseId));

        /// <summary>
        /// The status of every task runner of the service; none when it does not answer.
        /// </summary>
        public static async Task<TaskRunnerStatus[]> GetExecuterStatusAsync()
        {
            try
            {
                return await Messenger.SendMessageWithResponseAsync<TaskRunnerStatus[]>(new GetExecuterStatusMessage()).ConfigureAwait(false) ?? new TaskRunnerStatus[0];
            }
            catch (Exception ex)
            {
                Logger.Debug("Could not get the task runner status from the service: " + ex.Message);
                return new TaskRunnerStatus[0];
            }
        }
        public static Task<string[]> GetServerDriveInfosAsync(int serverId) => Messenger.SendMessageWithResponseAsync<string[]>(new GetServerDriveInfosMessage(serverId));
        public static Task<SlimFileSystemInfo[]> GetServerFileSystemInfosAsync(int serverId, bool incluseFiles, string path) => Messenger.SendMessageWithResponseAsync<SlimFileSystemInfo[]>(new GetServerFileSystemInfosMessage(serverId, incluseFiles, path));

        /// <summary>
        /// Starts collecting the service's log lines for one viewer; the viewer must ask for them at
        /// least once a minute (<see cref="GetServiceLogMessages"/>) or the subscription ends.
        /// </summary>
        public static Guid SubscribeToServiceLogs()
        {
            var id = Guid.NewGuid();
            subscriptions[id] = new LogSubscription();
            Send(new EnableServiceLoggingMessage());
            return id;
        }
        /// <summary>
        /// The log lines received since the last call, or null for an unknown or ended subscription.
        /// </summary>
        public static ServiceLogMessage[] GetServiceLogMessages(Guid id)
        {
            RemoveStaleSubscriptions();
            if (!subscriptions.TryGetValue(id, out var subscription))
                return null;

            subscription.LastPolled = DateTime.UtcNow;
            Send(new EnableServiceLoggingMessage());

            var messages = new List<ServiceLogMessage>();
            while (subscription.Messages.TryDequeue(out var m))
                messages.Add(m);
            return messages.ToArray();
        }

        private static ServiceMessenger CreateMessenger()
        {
            SharedConfig.Initialize();

            bool aggregate = false;
            string endpoint = null;
            try
            {
                aggregate = BuildMasterConfig.Service.HighAvailabilityMode || BuildMasterConfig.Web.LoadBalancingMode;
                endpoint = BuildMasterConfig.Service.MessengerEndpoint;
            }
            catch (Exception ex)
            {
                Logger.Warning("Could not read the messenger settings; using this machine's messenger endpoint. " + ex.Message);
            }

            ServiceMessenger m;
            if (aggregate)
                m = new AggregateServiceMessengerClient();
            else if (string.IsNullOrWhiteSpace(endpoint))
                m = MessengerConfig.GetInternalClient();
            else
                m = ServiceMessenger.CreateClient(endpoint, MessengerConfig.GetKey);

            m.ResponseTimeout = TimeSpan.FromSeconds(10);
            return m;
        }
        private static void Send(ServiceMessage message)
        {
            try
            {
                Messenger.SendMessage(message);
            }
            catch (Exception ex)
            {
                Logger.Warning($"Could not send {message.GetType().Name} to the service: {ex.Message}");
            }
        }
        private static void HandleServiceLog(ServiceLogMessage message)
        {
            RemoveStaleSubscriptions();
            foreach (var s in subscriptions.Values)
                s.Messages.Enqueue(message);
        }
        private static void RemoveStaleSubscriptions()
        {
            var now = DateTime.UtcNow;
            foreach (var pair in subscriptions.ToList())
            {
                if (now - pair.Value.LastPolled > SubscriptionTimeout)
                    subscriptions.TryRemove(pair.Key, out _);
            }
        }

        private sealed class LogSubscription
        {
            public DateTime LastPolled { get; set; } = DateTime.UtcNow;
            public ConcurrentQueue<ServiceLogMessage> Messages { get; } = new ConcurrentQueue<ServiceLogMessage>();
        }
    }
}
