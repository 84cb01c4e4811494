/*
 * Runs the Windows service as a single instance, taken from the host when there is one and
 * otherwise created lazily, whose names come from configuration or assembly attributes. OnStart
 * brings up configuration, diagnostics, extensions, agent connection factories, the task runner
 * manager and the messenger server, in that order. A database probe during start picks the path:
 * with a working connection it starts proxy settings, the clock check, the dispatchers and the
 * heartbeat; after a DbException it only reports the error. OnStop tears down what OnStart built,
 * using the shared manager field.
 */
using System;
using System.Data.Common;
using System.Dynamic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using Privobex.BuildMaster.ClusterManagement;
using Privobex.BuildMaster.Configuration;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Diagnostics;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Extensibility.Agents.PowerShell;
using Privobex.BuildMaster.Extensibility.Agents.Ssh;
using Privobex.BuildMaster.Extensibility.Agents.Tcp;
using Privobex.BuildMaster.Messaging;
using Privobex.BuildMaster.PlanExecuter;
using Privobex.BuildMaster.Windows.ServiceApplication.Agents;
using Privobex.Diagnostics;
using Privobex.WindowsServices;
using Data = Privobex.BuildMaster.Data;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    /// <summary>
    /// BuildMaster Windows service implementation.
    /// </summary>
    internal sealed class BuildMasterService : PrivobexService
    {
        /// <summary>
        /// Creates the instance on first read of Instance when no hosted instance exists; the
        /// private constructor blocks any other construction.
        /// </summary>
        private static readonly Lazy<BuildMasterService> lazyInstance = new Lazy<BuildMasterService>(() => new BuildMasterService());
        /// <summary>
        /// Null until OnStart creates it, and set back to null by OnStop.
        /// </summary>
        private BuildMasterTaskRunnerManager manager;
        /// <summary>
        /// A non-null value selects the degraded start path and supplies the reported message.
        /// </summary>
        private DbException connectionException;
        private const string DefaultServiceName = "INEDOBMSVC";

        private BuildMasterService()
        {
        }

        /// <summary>
        /// Gets the single instance of this service or its host.
        /// </summary>
        public static BuildMasterService Instance => (BuildMasterService)HostedInstance ?? lazyInstance.Value;

        /// <summary>
        /// Each name is computed again on every read, so it follows the current configuration and
        /// database availability.
        /// </summary>
        public override string Name => GetServiceName();
        public override string FriendlyName => GetFriendlyServiceName();
        public override string Description => GetServiceDescription();
        public override bool UseAppDomainIsolation => true;

        /// <summary>
        /// A database error while reading the configured name falls back to the default name, so the
        /// service can still be named without a database.
        /// </summary>
        public static string GetServiceName()
        {
            // If the database is inaccessible, the default name is used.
            try
            {
                // Only a DbException is caught; any other exception propagates to the caller.
                return BuildMasterConfig.GetValue("Service.Name");
            }
            catch (DbException)
            {
                return DefaultServiceName;
            }
        }
        /// <summary>
        /// Uses the assembly title if the attribute is present, else the service name, which may
        /// itself be the default.
        /// </summary>
        public static string GetFriendlyServiceName()
        {
            var title = typeof(BuildMasterService).Assembly.GetCustomAttribute<AssemblyTitleAttribute>();
            if (title != null)
                return title.Title;
            return GetServiceName();
        }
        /// <summary>
        /// Falls back through description, then title, then service name; an assembly with neither
        /// attribute yields the configured name, or the default if the database read fails.
        /// </summary>
        public static string GetServiceDescription()
        {
            var description = typeof(BuildMasterService).Assembly.GetCustomAttribute<AssemblyDescriptionAttribute>();
            if (description != null)
                return description.Description;
            return GetFriendlyServiceName();
        }

        protected override void OnStart()
        {
            // Runs before any configuration value below is read.
            SharedConfig.Initialize();
            // The OR-assignment adds TLS 1.2 while keeping any protocols already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            // Enabling requires the setting to equal exactly 1, and the Enabled check skips the
            // call when it is already on.
            if (!Loupe.Enabled && BuildMasterConfig.Diagnostics.CeipEnabled == 1)
            {
                Loupe.Enable(
                    "BuildMaster",
                    "Service",
                    typeof(BuildMasterService).Assembly.GetName().Version
                );
            }

            Logger.TryAddMessenger<DatabaseErrorMessenger>();
            ExtensionsManager.SetEnvironmentConfiguration(
                BuildMasterConfig.Extensions.ExtensionsPath,
                BuildMasterConfig.Extensions.CommonCachePath,
                BuildMasterConfig.Extensions.BuiltInExtensionsPath
            );
            BuildMasterSdkConfig.Initialize();
            // Maps each agent type to the method that opens its connection; the two TCP agent
            // types share one method.
            AgentConnectionFactory.Register<TcpAgent>(PrivobexAgentConnection.CreateAsync);
            AgentConnectionFactory.Register<PullTcpAgent>(PrivobexAgentConnection.CreateAsync);
            AgentConnectionFactory.Register<PowerShellAgent>(PowerShellAgentConnection.CreateAsync);
            AgentConnectionFactory.Register<SshAgent>(SshAgentConnection.CreateAsync);

            // Created before the messenger server, which is handed this manager, and before any
            // dispatcher starts.
            this.manager = BuildMasterTaskRunnerManager.Create();

            GlobalBuildMasterPlanValidator.Initialize();

            try
            {
                // The value is read only to test the database connection and is not used.
                var test = BuildMasterConfig.GetValue("Web.UserDirectoryId");
            }
            catch (DbException ex)
            {
                // With this setting the exception escapes OnStart; otherwise it is stored and
                // start goes on.
                if (BuildMasterConfig.Service.CrashOnDbFailure)
                    throw;

                this.connectionException = ex;
            }

            // The messenger starts on both paths, so the database error below can still be sent
            // through it.
            Logger.TryAddMessenger<PipeMessenger>();
            Logger.Debug("Starting the messenger...");
            // Blocks on the async endpoint lookup because OnStart is synchronous.
            BuildMasterServiceMessengerServer.InitializeAndStartServiceMessenger(
                GetMessengerEndpointAsync().GetAwaiter().GetResult(),
                this.manager
            );

            if (this.connectionException == null)
            {
                BuildMasterConfig.Service.RestartRequested = false;
                Logger.Debug("Configuring proxy settings...");
                WebRequest.DefaultWebProxy = BuildMasterConfig.Proxy.CreateFromConfig();
                Logger.Debug("Checking for server and database time difference...");
                // Throws when the clocks differ too much, which ends start before the dispatchers
                // and heartbeat run.
                VerifyServerDatabaseTimeDifference();
                this.manager.StartDispatchers();
                this.manager.StartHeartBeatTaskRunner();
            }
            else
            {
                var errorMessage = "Could not connect to the BuildMaster database. BuildMaster will not function property until this is resolved. The specific error message is: " + connectionException.Message;
                BuildMasterServiceMessengerServer.SendMessage(new DatabaseConnectionErrorMessage(errorMessage));
                Logger.Error(errorMessage);
            }
        }

        /// <summary>
        /// In high-availability mode with a node id, returns this node's stored endpoint; an
        /// unknown id, a missing node or a blank address all fall back to the configured endpoint.
        /// </summary>
        private static async Task<string> GetMessengerEndpointAsync()
        {
            if (BuildMasterConfig.Service.HighAvailabilityMode)
            {
                int? clusterNodeId = await ClusterNodeConfiguration.GetOrUpdateServiceId(false);
                if (clusterNodeId != null)
                {
                    var nodes = await Data.DB.ClusterNodes_GetNodesAsync("S");
                    var node = nodes.FirstOrDefault(
                        n => n.ClusterNode_Id == clusterNodeId
                    );
                    // The null-conditional covers both a missing node and a blank address.
                    if (!string.IsNullOrWhiteSpace(node?.MessengerEndpointAddress_Text))
                    {
                        return node.MessengerEndpointAddress_Text;
                    }
                }
            }

            return BuildMasterConfig.Service.MessengerEndpoint;
        }

        protected override void OnStop()
        {
            // The check lets stop run without error when start never created the manager or stop
            // was already called.
            if (this.manager != null)
            {
                this.manager.StopDispatchers();
                this.manager = null;
            }
            BuildMasterServiceMessengerServer.StopServiceMessenger();
            Logger.ClearMessengers();
            Loupe.Shutdown();
        }

        private static void VerifyServerDatabaseTimeDifference()
        {
            DateTime dbTime, serverTime;

            dbTime = Data.DB.BuildMaster_GetCurrentDateTime(null).Value;
            serverTime = DateTime.UtcNow;
            // Duration makes the sign irrelevant: database 12:00 and server 12:04 give 4 minutes,
            // over the 3-minute limit, so this throws.
            if (serverTime.Subtract(dbTime).Duration() > TimeSpan.FromMinutes(3))
                throw new InvalidOperationException("The current time in the database differs by more than 3 minutes when compared to the BuildMaster server time, which could result in errors when creating and scheduling builds. Please adjust the clocks on each server so their current times are within 3 minutes. " +
                    string.Format("The server time was: {0}; the database time was: {1}", serverTime, dbTime)
                );
        }
    }
}
