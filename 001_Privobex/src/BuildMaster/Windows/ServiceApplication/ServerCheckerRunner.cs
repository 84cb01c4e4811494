using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    /// <summary>
    /// Connects to the agent of each active server and records its status: READY when the agent
    /// answers, ERROR (with the reason, also in the server's log) when it can't be reached.
    /// </summary>
    [DisplayName("Server Checker")]
    [Description("Checks the agent of each active server and records whether it can be reached.")]
    internal sealed class ServerCheckerRunner : Privobex.TaskRunnerWithLoupe
    {
        public override TimeSpan? TimedInterval => TimeSpan.FromMinutes(5);

        public override TimeSpan StartupDelay => TimeSpan.FromSeconds(30);

        protected override async Task RunAsync(System.Threading.CancellationToken cancellationToken, object arguments)
        {
            foreach (var server in await DB.Servers_GetServersAsync(false))
            {
                cancellationToken.ThrowIfCancellationRequested();

                string error = null;
                try
                {
                    using (var agent = BuildMasterAgent.Create(server.Server_Id))
                    {
                        if (agent.GetService<Privobex.Agents.IFileOperationsExecuter>() == null)
                            error = "The agent offers no file operations.";
                    }
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }

                if (error == null)
                {
                    await DB.Servers_UpdateServerStatusAsync(server.Server_Id, "READY", null);
                }
                else
                {
                    await DB.Servers_UpdateServerStatusAsync(server.Server_Id, "ERROR", error);
                    // Recorded only when the status changes, so an unreachable server adds one log
                    // entry, not one a check.
                    if (server.ServerStatus_Code != "ERROR")
                        DB.LogMessages_CreateMessage((int)MessageLevel.Error, "Servers", $"Server {server.Server_Name} is not reachable: {error}", null, server.Server_Id);
                    this.LogWarning($"Server {server.Server_Name} is not reachable: {error}");
                }
            }
        }
    }
}
