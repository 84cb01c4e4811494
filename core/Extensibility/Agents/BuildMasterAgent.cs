using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.BuildMaster.Data;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Agents
{
    /// <summary>
    /// How a server's agent is reached: the server's Agent_Configuration, persisted as XML.
    /// </summary>
    public abstract class BuildMasterAgent
    {
        /// <summary>
        /// Connects to the agent of the server; the caller disposes the connection.
        /// </summary>
        public static Agent Create(int serverId) => CreateAsync(serverId).GetAwaiter().GetResult();
        public static async Task<Agent> CreateAsync(int serverId)
        {
            var server = (await DB.Servers_GetServerAsync(serverId).ConfigureAwait(false)).Servers.FirstOrDefault()
                ?? throw new ArgumentException($"There is no server with ID {serverId}.", nameof(serverId));

            var configuration = Persistence.DeserializeFromPersistedObjectXml<BuildMasterAgent>(server.Agent_Configuration, true)
                ?? throw new InvalidOperationException($"Server {server.Server_Name} has no agent configured.");

            return await AgentConnectionFactory.CreateAsync(configuration).ConfigureAwait(false);
        }

        /// <summary>How the server is reached, for display: the kind of agent (its display name).</summary>
        public virtual Privobex.Documentation.RichDescription GetDescription(Data.Tables.Servers server) =>
            new Privobex.Documentation.RichDescription((Attribute.GetCustomAttribute(this.GetType(), typeof(System.ComponentModel.DisplayNameAttribute)) as System.ComponentModel.DisplayNameAttribute)?.DisplayName ?? this.GetType().Name);
    }
}
