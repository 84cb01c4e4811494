using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data
{
    partial class DB
    {
        public static partial class Outputs
        {
            public sealed class Servers_GetServer
            {
                public List<Servers> Servers { get; set; }
                public List<Environments_Extended> Environments_Extended { get; set; }
                public List<ServerRoles_Extended> ServerRoles_Extended { get; set; }
            }
            public sealed class Servers_SearchServers
            {
                public List<Servers> Servers { get; set; }
            }
            public sealed class Environments_GetEnvironment
            {
                public List<Environments_Extended> Environments_Extended { get; set; }
                public List<Servers> Servers { get; set; }
            }
        }

        public static List<Servers> Servers_GetServers(bool? includeInactive = null) => Context.Default.Servers_GetServers(includeInactive);
        public static Task<List<Servers>> Servers_GetServersAsync(bool? includeInactive = null) => Context.Default.Servers_GetServersAsync(includeInactive);
        public static Outputs.Servers_GetServer Servers_GetServer(int? serverId) => Context.Default.Servers_GetServer(serverId);
        public static Task<Outputs.Servers_GetServer> Servers_GetServerAsync(int? serverId) => Context.Default.Servers_GetServerAsync(serverId);
        public static Outputs.Servers_SearchServers Servers_SearchServers(int? ServerRole_Id = null, int? Environment_Id = null) => Context.Default.Servers_SearchServers(ServerRole_Id, Environment_Id);
        public static void Servers_UpdateServerStatus(int Server_Id, string ServerStatus_Code, string ServerStatus_Detail_Text) => Context.Default.Servers_UpdateServerStatus(Server_Id, ServerStatus_Code, ServerStatus_Detail_Text);
        public static Task Servers_UpdateServerStatusAsync(int Server_Id, string ServerStatus_Code, string ServerStatus_Detail_Text) => Context.Default.Servers_UpdateServerStatusAsync(Server_Id, ServerStatus_Code, ServerStatus_Detail_Text);
        public static Task<List<LogMessages_Extended>> Servers_GetServerLogsAsync(int serverId, int? count) => Context.Default.Servers_GetServerLogsAsync(serverId, count);

        public static List<Environments_Extended> Environments_GetEnvironments() => Context.Default.Environments_GetEnvironments();
        public static Task<List<Environments_Extended>> Environments_GetEnvironmentsAsync() => Context.Default.Environments_GetEnvironmentsAsync();
        public static Outputs.Environments_GetEnvironment Environments_GetEnvironment(int? environmentId) => Context.Default.Environments_GetEnvironment(environmentId);

        public static List<ServerRoles_Extended> ServerRoles_GetServerRoles() => Context.Default.ServerRoles_GetServerRoles();
        public static Task<List<ServerRoles_Extended>> ServerRoles_GetServerRolesAsync() => Context.Default.ServerRoles_GetServerRolesAsync();

        partial class Context
        {
            private const string ServerColumns = "s.Server_Id, s.Server_Name, s.Agent_Configuration, s.ServerInformation_Configuration, s.Active_Indicator, s.OperatingSystem_Code, s.EnableTerminalServices_Indicator, s.ServerStatus_Code, s.ServerStatus_Detail_Text, s.LastChecked_Date";
            private const string GetServersSql = "SELECT " + ServerColumns + " FROM Servers s WHERE s.Active_Indicator OR COALESCE(@includeInactive, TRUE) ORDER BY s.Server_Name";
            private const string EnvironmentColumns = "e.Environment_Id, e.Environment_Name, e.Parent_Environment_Id, p.Environment_Name AS Parent_Environment_Name, e.Display_Order, e.Active_Indicator";
            private const string EnvironmentFrom = " FROM Environments e LEFT JOIN Environments p ON p.Environment_Id = e.Parent_Environment_Id";
            private const string ServerRolesSql = "SELECT r.ServerRole_Id, r.ServerRole_Name, (SELECT COUNT(*) FROM ServerRolesServers rs WHERE rs.ServerRole_Id = r.ServerRole_Id)::int AS Server_Count FROM ServerRoles r ORDER BY r.ServerRole_Name";

            public List<Servers> Servers_GetServers(bool? includeInactive = null) => this.Query<Servers>(GetServersSql, new { includeInactive });
            public Task<List<Servers>> Servers_GetServersAsync(bool? includeInactive = null) => this.QueryAsync<Servers>(GetServersSql, new { includeInactive });

            public Outputs.Servers_GetServer Servers_GetServer(int? serverId) => this.QueryMultiple(
                "SELECT " + ServerColumns + " FROM Servers s WHERE s.Server_Id = @serverId;" +
                "SELECT " + EnvironmentColumns + EnvironmentFrom + " JOIN ServersEnvironments se ON se.Environment_Id = e.Environment_Id WHERE se.Server_Id = @serverId ORDER BY e.Environment_Name;" +
                "SELECT r.ServerRole_Id, r.ServerRole_Name, (SELECT COUNT(*) FROM ServerRolesServers c WHERE c.ServerRole_Id = r.ServerRole_Id)::int AS Server_Count FROM ServerRoles r JOIN ServerRolesServers rs ON rs.ServerRole_Id = r.ServerRole_Id WHERE rs.Server_Id = @serverId ORDER BY r.ServerRole_Name",
                new { serverId },
                g => new Outputs.Servers_GetServer
                {
                    Servers = g.Read<Servers>().ToList(),
                    Environments_Extended = g.Read<Environments_Extended>().ToList(),
                    ServerRoles_Extended = g.Read<ServerRoles_Extended>().ToList()
                });
            public Task<Outputs.Servers_GetServer> Servers_GetServerAsync(int? serverId) => Task.Run(() => this.Servers_GetServer(serverId));

            /// <summary>
            /// Active servers in the role and the environment; a null argument does not filter.
            /// </summary>
            public Outputs.Servers_SearchServers Servers_SearchServers(int? ServerRole_Id = null, int? Environment_Id = null) => new Outputs.Servers_SearchServers
            {
                Servers = this.Query<Servers>(
                    "SELECT " + ServerColumns + " FROM Servers s WHERE s.Active_Indicator" +
                    " AND (@ServerRole_Id::int IS NULL OR EXISTS (SELECT 1 FROM ServerRolesServers rs WHERE rs.Server_Id = s.Server_Id AND rs.ServerRole_Id = @ServerRole_Id))" +
                    " AND (@Environment_Id::int IS NULL OR EXISTS (SELECT 1 FROM ServersEnvironments se WHERE se.Server_Id = s.Server_Id AND se.Environment_Id = @Environment_Id))" +
                    " ORDER BY s.Server_Name",
                    new { ServerRole_Id, Environment_Id })
            };

            public void Servers_UpdateServerStatus(int Server_Id, string ServerStatus_Code, string ServerStatus_Detail_Text) => this.Execute(UpdateServerStatusSql, new { Server_Id, ServerStatus_Code, ServerStatus_Detail_Text });
            public Task Servers_UpdateServerStatusAsync(int Server_Id, string ServerStatus_Code, string ServerStatus_Detail_Text) => this.ExecuteAsync(UpdateServerStatusSql, new { Server_Id, ServerStatus_Code, ServerStatus_Detail_Text });
            private const string UpdateServerStatusSql = "UPDATE Servers SET ServerStatus_Code = @ServerStatus_Code, ServerStatus_Detail_Text = @ServerStatus_Detail_Text, LastChecked_Date = now() WHERE Server_Id = @Server_Id";

            /// <summary>
            /// The newest log messages recorded for the server.
            /// </summary>
            public Task<List<LogMessages_Extended>> Servers_GetServerLogsAsync(int serverId, int? count) => this.QueryAsync<LogMessages_Extended>(
                "SELECT l.LogMessage_Id, l.Logged_Date, l.Message_Level, l.Category_Name, l.Message_Text, l.Details_Bytes, l.Server_Id, s.Server_Name" +
                " FROM LogMessages l JOIN Servers s ON s.Server_Id = l.Server_Id WHERE l.Server_Id = @serverId ORDER BY l.Logged_Date DESC, l.LogMessage_Id DESC LIMIT @count",
                new { serverId, count });

            public List<Environments_Extended> Environments_GetEnvironments() => this.Query<Environments_Extended>(GetEnvironmentsSql);
            public Task<List<Environments_Extended>> Environments_GetEnvironmentsAsync() => this.QueryAsync<Environments_Extended>(GetEnvironmentsSql);
            private const string GetEnvironmentsSql = "SELECT " + EnvironmentColumns + EnvironmentFrom + " ORDER BY e.Display_Order NULLS LAST, e.Environment_Name";

            /// <summary>
            /// The environment and its active servers.
            /// </summary>
            public Outputs.Environments_GetEnvironment Environments_GetEnvironment(int? environmentId) => this.QueryMultiple(
                "SELECT " + EnvironmentColumns + EnvironmentFrom + " WHERE e.Environment_Id = @environmentId;" +
                "SELECT " + ServerColumns + " FROM Servers s JOIN ServersEnvironments se ON se.Server_Id = s.Server_Id WHERE se.Environment_Id = @environmentId AND s.Active_Indicator ORDER BY s.Server_Name",
                new { environmentId },
                g => new Outputs.Environments_GetEnvironment
                {
                    Environments_Extended = g.Read<Environments_Extended>().ToList(),
                    Servers = g.Read<Servers>().ToList()
                });

            public List<ServerRoles_Extended> ServerRoles_GetServerRoles() => this.Query<ServerRoles_Extended>(ServerRolesSql);
            public Task<List<ServerRoles_Extended>> ServerRoles_GetServerRolesAsync() => this.QueryAsync<ServerRoles_Extended>(ServerRolesSql);
        }
    }
}
