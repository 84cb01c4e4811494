// Stand-ins for the connections to agents on other machines (Privobex TCP agents, PowerShell
// remoting, SSH): no such connection can be made in this build, so each fails with a clear message.
using System;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Extensibility.Agents.PowerShell;
using Privobex.BuildMaster.Extensibility.Agents.Ssh;
using Privobex.BuildMaster.Extensibility.Agents.Tcp;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Agents
{
    public static class PrivobexAgentConnection
    {
        public static Task<Agent> CreateAsync(BuildMasterAgent agent)
        {
            // The target named in the error is "host:port" for a TcpAgent, "a pull agent" for a
            // PullTcpAgent, otherwise the agent's type name, or null when the agent is null.
            string target = agent is TcpAgent tcp ? $"{tcp.HostName}:{tcp.Port}" : agent is PullTcpAgent ? "a pull agent" : agent?.GetType().Name;
            // The failure comes back as a faulted task, not a throw, so callers see the
            // NotSupportedException only when they await the result.
            return AgentConnectionHelper.Refuse("Privobex agent", target);
        }
    }

    public static class PowerShellAgentConnection
    {
        /// <summary>
        /// The WSMan URL names the target when it is set; otherwise the server name does.
        /// </summary>
        public static Task<Agent> CreateAsync(PowerShellAgent agent) => AgentConnectionHelper.Refuse("PowerShell agent", agent?.WSManUrl ?? agent?.ServerName);
    }

    public static class SshAgentConnection
    {
        /// <summary>
        /// For a null agent both parts are empty, so the target reads ":".
        /// </summary>
        public static Task<Agent> CreateAsync(SshAgent agent) => AgentConnectionHelper.Refuse("SSH agent", $"{agent?.AgentHostName}:{agent?.Port}");
    }

    internal static class AgentConnectionHelper
    {
        public static Task<Agent> Refuse(string kind, string target)
        {
            // The task is faulted before it is returned, so awaiting it always throws and no
            // Refuse caller throws synchronously.
            var tcs = new TaskCompletionSource<Agent>();
            tcs.SetException(new NotSupportedException($"Cannot connect to the {kind} at {target}: agents on other machines are not available in this build; only the local agent works."));
            return tcs.Task;
        }
    }
}
