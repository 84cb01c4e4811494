/*
 * Reads and maintains servers, environments and server roles, plus the link tables
 * ServersEnvironments and ServerRolesServers that tie servers to environments and roles. Each
 * static DB method forwards to Context.Default; the Infrastructure_GetInfrastructureAsync form
 * does so by running the synchronous method on Task.Run. Reads that return several result sets go
 * through QueryMultiple and fill an Outputs class one list per statement, in statement order. Each
 * create-or-update method sends a single statement whose CTEs insert or update the main row, then
 * replace its links from comma-separated id lists and return the row's id. Server and environment
 * reads share column constants, so each fills its type with the same columns.
 */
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
            /// <summary>
            /// Holds the three result sets of Context.Servers_GetServer, one list per statement.
            /// </summary>
            public sealed class Servers_GetServer
            {
                /// <summary>
                /// Server rows with the requested id; empty when no server has it.
                /// </summary>
                public List<Tables.Servers> Servers { get; set; }
                /// <summary>
                /// Environments linked to the server through ServersEnvironments, each with its
                /// parent's name and its own server count.
                /// </summary>
                public List<Environments_Extended> Environments_Extended { get; set; }
                /// <summary>
                /// The server's roles. That query selects only the role id, name and Server_Count,
                /// so Servers_Count and Environments_Count are not part of its result.
                /// </summary>
                public List<ServerRoles_Extended> ServerRoles_Extended { get; set; }
            }
            /// <summary>
            /// Single-list result of Servers_SearchServers, built directly rather than from a
            /// multi-set read.
            /// </summary>
            public sealed class Servers_SearchServers
            {
                public List<Tables.Servers> Servers { get; set; }
            }
            /// <summary>
            /// Two result sets of Environments_GetEnvironment: the environment row, then the
            /// servers linked to it.
            /// </summary>
            public sealed class Environments_GetEnvironment
            {
                public List<Environments_Extended> Environments_Extended { get; set; }
                public List<Tables.Servers> Servers { get; set; }
            }
            /// <summary>
            /// Whole-inventory result filled by Context.Infrastructure_GetInfrastructure, one query
            /// per list, so the lists come from separate statements.
            /// </summary>
            public sealed class Infrastructure_GetInfrastructure
            {
                /// <summary>
                /// Every server, active or not, sorted by name.
                /// </summary>
                public List<Tables.Servers> Servers { get; set; }
                /// <summary>
                /// Sorted by Display_Order, with unordered environments last, then by name.
                /// </summary>
                public List<Environments_Extended> Environments_Extended { get; set; }
                public List<ServerRoles_Extended> ServerRoles_Extended { get; set; }
                /// <summary>
                /// Id pairs only, sorted by server then environment; names come from the Servers
                /// and Environments_Extended lists.
                /// </summary>
                public List<ServersEnvironments> ServersEnvironments { get; set; }
                /// <summary>
                /// Id pairs sorted by role then server, to be matched against ServerRoles_Extended
                /// and Servers.
                /// </summary>
                public List<ServerRolesServers> ServerRolesServers { get; set; }
                /// <summary>
                /// Filled by Variables_GetVariables.
                /// </summary>
                public List<Tables.Variables> Variables { get; set; }
            }
        }

        /// <summary>
        /// A null or true includeInactive returns every server; false returns only those with
        /// Active_Indicator set. Example: active A and inactive B give A and B for null, and only A
        /// for false. Rows are sorted by name.
        /// </summary>
        public static List<Tables.Servers> Servers_GetServers(bool? includeInactive = null) => Context.Default.Servers_GetServers(includeInactive);
        public static Task<List<Tables.Servers>> Servers_GetServersAsync(bool? includeInactive = null) => Context.Default.Servers_GetServersAsync(includeInactive);
        /// <summary>
        /// A null serverId matches no server, so all three lists come back empty.
        /// </summary>
        public static Outputs.Servers_GetServer Servers_GetServer(int? serverId) => Context.Default.Servers_GetServer(serverId);
        public static Task<Outputs.Servers_GetServer> Servers_GetServerAsync(int? serverId) => Context.Default.Servers_GetServerAsync(serverId);
        /// <summary>
        /// When both ids are given, a server needs a link in both tables. Example: role 2 and
        /// environment 5 return the servers in role 2 that are also in environment 5; with both
        /// null, every server.
        /// </summary>
        public static Outputs.Servers_SearchServers Servers_SearchServers(int? ServerRoleId = null, int? Environment_Id = null) => Context.Default.Servers_SearchServers(ServerRoleId, Environment_Id);
        /// <summary>
        /// Besides the code and detail text, LastChecked_Date is set to the database's now() on
        /// each call, even when the status is unchanged.
        /// </summary>
        public static void Servers_UpdateServerStatus(int Server_Id, string ServerStatus_Code, string ServerStatus_Detail_Text) => Context.Default.Servers_UpdateServerStatus(Server_Id, ServerStatus_Code, ServerStatus_Detail_Text);
        public static Task Servers_UpdateServerStatusAsync(int Server_Id, string ServerStatus_Code, string ServerStatus_Detail_Text) => Context.Default.Servers_UpdateServerStatusAsync(Server_Id, ServerStatus_Code, ServerStatus_Detail_Text);
        /// <summary>
        /// Newest first by Logged_Date, with ties broken by LogMessage_Id. A null count gives LIMIT
        /// NULL, which PostgreSQL treats as no limit.
        /// </summary>
        public static Task<List<LogMessages_Extended>> Servers_GetServerLogsAsync(int serverId, int? count) => Context.Default.Servers_GetServerLogsAsync(serverId, count);

        public static List<Environments_Extended> Environments_GetEnvironments() => Context.Default.Environments_GetEnvironments();
        public static Task<List<Environments_Extended>> Environments_GetEnvironmentsAsync() => Context.Default.Environments_GetEnvironmentsAsync();
        /// <summary>
        /// A null environmentId matches nothing, so both lists come back empty.
        /// </summary>
        public static Outputs.Environments_GetEnvironment Environments_GetEnvironment(int? environmentId) => Context.Default.Environments_GetEnvironment(environmentId);

        /// <summary>
        /// Roles sorted by name, each with the counts built by ServerRoleColumns.
        /// </summary>
        public static List<ServerRoles_Extended> ServerRoles_GetServerRoles() => Context.Default.ServerRoles_GetServerRoles();
        public static Task<List<ServerRoles_Extended>> ServerRoles_GetServerRolesAsync() => Context.Default.ServerRoles_GetServerRolesAsync();

        /// <summary>
        /// The explicit cast yields a non-null bool, so the SQL's COALESCE default never applies,
        /// and a false indicator hides inactive servers.
        /// </summary>
        public static List<Tables.Servers> Servers_GetServers(Privobex.Data.YNIndicator includeInactive) => Context.Default.Servers_GetServers((bool)includeInactive);
        public static Tables.Servers Servers_GetServerByName(string Server_Name) => Context.Default.Servers_GetServerByName(Server_Name);
        /// <summary>
        /// Example: serverId 7 with environmentIds "1,4" and every other argument null keeps the
        /// server's own columns. It drops the server's links to environments other than 1 and 4,
        /// and adds any missing link to 1 or 4 while ON CONFLICT DO NOTHING keeps existing ones. A
        /// given serverRoleName is found or created by name, because the ON CONFLICT update returns
        /// the existing row's id, and the server is added to that role. A null environmentIds or
        /// serverRoleIds leaves those links alone.
        /// </summary>
        public static int? Servers_CreateOrUpdateServer(string serverName, string agentConfig = null, bool? activeIndicator = null, string serverRoleName = null, string environmentIds = null, string operatingSystem = null, bool? enableTerminalServices = null, string serverRoleIds = null, int? serverId = null) => Context.Default.Servers_CreateOrUpdateServer(serverName, agentConfig, activeIndicator, serverRoleName, environmentIds, operatingSystem, enableTerminalServices, serverRoleIds, serverId);
        public static Task<int?> Servers_CreateOrUpdateServerAsync(string serverName, string agentConfig = null, bool? activeIndicator = null, string serverRoleName = null, string environmentIds = null, string operatingSystem = null, bool? enableTerminalServices = null, string serverRoleIds = null, int? serverId = null) => Context.Default.Servers_CreateOrUpdateServerAsync(serverName, agentConfig, activeIndicator, serverRoleName, environmentIds, operatingSystem, enableTerminalServices, serverRoleIds, serverId);
        /// <summary>
        /// Deletes the server row by id; an id that does not exist affects no row.
        /// </summary>
        public static void Servers_DeleteServer(int Server_Id) => Context.Default.Servers_DeleteServer(Server_Id);
        public static Task Servers_DeleteServerAsync(int Server_Id) => Context.Default.Servers_DeleteServerAsync(Server_Id);

        /// <summary>
        /// Example: updating environment 5 with a name and no parent clears its parent, because the
        /// parent is taken as given whenever the name or display order is non-null. Passing only
        /// Server_Ids_Csv keeps name, order and parent. Server ids in the list are deduplicated by
        /// DISTINCT, and existing links are kept by ON CONFLICT DO NOTHING.
        /// </summary>
        public static int? Environments_CreateOrUpdateEnvironment(string Environment_Name, string Server_Ids_Csv, int? Parent_Environment_Id, int? Display_Order, int? Environment_Id) => Context.Default.Environments_CreateOrUpdateEnvironment(Environment_Name, Server_Ids_Csv, Parent_Environment_Id, Display_Order, Environment_Id);
        /// <summary>
        /// Example: with A &gt; B &gt; C, deleting B first points C at A and then deletes B, so the
        /// tree stays connected. Deleting a top-level environment makes its children top-level.
        /// </summary>
        public static void Environments_DeleteEnvironment(int Environment_Id) => Context.Default.Environments_DeleteEnvironment(Environment_Id);

        public static ServerRoles_Extended ServerRoles_GetServerRole(int? ServerRole_Id) => Context.Default.ServerRoles_GetServerRole(ServerRole_Id);
        /// <summary>
        /// A role is kept when any of its servers is linked to the environment. The counts in each
        /// row still span all of the role's servers and environments.
        /// </summary>
        public static List<ServerRoles_Extended> ServerRoles_SearchServerRoles(int? Environment_Id = null) => Context.Default.ServerRoles_SearchServerRoles(Environment_Id);
        /// <summary>
        /// DISTINCT keeps each role and environment pair once, even when several of the role's
        /// servers share that environment. A role without servers, or whose servers have no
        /// environment, yields no row.
        /// </summary>
        public static List<ServerRolesEnvironments_Merged> ServerRoles_GetServerRolesEnvironments(int? Environment_Id = null, int? ServerRoleId = null) => Context.Default.ServerRoles_GetServerRolesEnvironments(Environment_Id, ServerRoleId);
        /// <summary>
        /// Example: a null id with a name already in use returns that role's id, since the insert's
        /// ON CONFLICT update makes RETURNING yield the existing row. With an id, the role is
        /// renamed. Server_Ids_Csv "3,5" keeps or adds links to servers 3 and 5 and removes the
        /// rest; null leaves the links alone.
        /// </summary>
        public static int? ServerRoles_CreateOrUpdateServerRole(string ServerRole_Name, string Server_Ids_Csv = null, int? ServerRole_Id = null) => Context.Default.ServerRoles_CreateOrUpdateServerRole(ServerRole_Name, Server_Ids_Csv, ServerRole_Id);
        public static Task<int?> ServerRoles_CreateOrUpdateServerRoleAsync(string ServerRole_Name, string Server_Ids_Csv = null, int? ServerRole_Id = null) => Context.Default.ServerRoles_CreateOrUpdateServerRoleAsync(ServerRole_Name, Server_Ids_Csv, ServerRole_Id);
        /// <summary>
        /// Deletes the role row by id; an id that does not exist affects no row.
        /// </summary>
        public static void ServerRoles_DeleteServerRole(int ServerRole_Id) => Context.Default.ServerRoles_DeleteServerRole(ServerRole_Id);

        public static Outputs.Infrastructure_GetInfrastructure Infrastructure_GetInfrastructure() => Context.Default.Infrastructure_GetInfrastructure();
        /// <summary>
        /// Runs the synchronous read on a thread-pool thread with Task.Run, rather than through an
        /// async Context method.
        /// </summary>
        public static Task<Outputs.Infrastructure_GetInfrastructure> Infrastructure_GetInfrastructureAsync() => Task.Run(() => Context.Default.Infrastructure_GetInfrastructure());

        partial class Context
        {
            /// <summary>
            /// Column list under alias s. Each query here that reads Servers rows selects these
            /// same columns, so every Tables.Servers result is filled alike.
            /// </summary>
            private const string ServerColumns = "s.Server_Id, s.Server_Name, s.Agent_Configuration, s.ServerInformation_Configuration, s.Active_Indicator, s.OperatingSystem_Code, s.EnableTerminalServices_Indicator, s.ServerStatus_Code, s.ServerStatus_Detail_Text, s.LastChecked_Date";
            private const string GetServersSql = "SELECT " + ServerColumns + " FROM Servers s WHERE s.Active_Indicator OR COALESCE(@includeInactive, TRUE) ORDER BY s.Server_Name";
            /// <summary>
            /// Refers to alias p, so it must be used with EnvironmentFrom. Servers_Count is a
            /// correlated count of the environment's ServersEnvironments links, cast to int.
            /// </summary>
            private const string EnvironmentColumns = "e.Environment_Id, e.Environment_Name, e.Parent_Environment_Id, p.Environment_Name AS Parent_Environment_Name, e.Display_Order, e.Active_Indicator, (SELECT COUNT(*) FROM ServersEnvironments c WHERE c.Environment_Id = e.Environment_Id)::int AS Servers_Count";
            /// <summary>
            /// Self LEFT JOIN, so top-level environments still appear, with a null
            /// Parent_Environment_Name.
            /// </summary>
            private const string EnvironmentFrom = " FROM Environments e LEFT JOIN Environments p ON p.Environment_Id = e.Parent_Environment_Id";
            /// <summary>
            /// Server_Count and Servers_Count carry the same count. Environments_Count counts
            /// distinct environments over all the role's servers. Example: server S1 in
            /// environments 1 and 2 and server S2 in environment 2 give Server_Count 2 and
            /// Environments_Count 2.
            /// </summary>
            private const string ServerRoleColumns = "r.ServerRole_Id, r.ServerRole_Name, (SELECT COUNT(*) FROM ServerRolesServers rs WHERE rs.ServerRole_Id = r.ServerRole_Id)::int AS Server_Count, (SELECT COUNT(*) FROM ServerRolesServers rs WHERE rs.ServerRole_Id = r.ServerRole_Id)::int AS Servers_Count," +
                " (SELECT COUNT(DISTINCT se.Environment_Id) FROM ServerRolesServers rs JOIN ServersEnvironments se ON se.Server_Id = rs.Server_Id WHERE rs.ServerRole_Id = r.ServerRole_Id)::int AS Environments_Count";
            private const string ServerRolesSql = "SELECT " + ServerRoleColumns + " FROM ServerRoles r ORDER BY r.ServerRole_Name";

            public List<Tables.Servers> Servers_GetServers(bool? includeInactive = null) => this.Query<Tables.Servers>(GetServersSql, new { includeInactive });
            public Task<List<Tables.Servers>> Servers_GetServersAsync(bool? includeInactive = null) => this.QueryAsync<Tables.Servers>(GetServersSql, new { includeInactive });

            /// <summary>
            /// The three statements go in one round trip, and g.Read takes their result sets in
            /// order. Reordering either the statements or the reads would fill the wrong list.
            /// </summary>
            public Outputs.Servers_GetServer Servers_GetServer(int? serverId) => this.QueryMultiple(
                "SELECT " + ServerColumns + " FROM Servers s WHERE s.Server_Id = @serverId;" +
                "SELECT " + EnvironmentColumns + EnvironmentFrom + " JOIN ServersEnvironments se ON se.Environment_Id = e.Environment_Id WHERE se.Server_Id = @serverId ORDER BY e.Environment_Name;" +
                "SELECT r.ServerRole_Id, r.ServerRole_Name, (SELECT COUNT(*) FROM ServerRolesServers c WHERE c.ServerRole_Id = r.ServerRole_Id)::int AS Server_Count FROM ServerRoles r JOIN ServerRolesServers rs ON rs.ServerRole_Id = r.ServerRole_Id WHERE rs.Server_Id = @serverId ORDER BY r.ServerRole_Name",
                new { serverId },
                g => new Outputs.Servers_GetServer
                {
                    Servers = g.Read<Tables.Servers>().ToList(),
                    Environments_Extended = g.Read<Environments_Extended>().ToList(),
                    ServerRoles_Extended = g.Read<ServerRoles_Extended>().ToList()
                });
            /// <summary>
            /// Runs the synchronous multi-set read on a thread-pool thread.
            /// </summary>
            public Task<Outputs.Servers_GetServer> Servers_GetServerAsync(int? serverId) => Task.Run(() => this.Servers_GetServer(serverId));

            /// <summary>
            /// The servers in the role and the environment; a null argument does not filter.
            /// </summary>
            public Outputs.Servers_SearchServers Servers_SearchServers(int? ServerRoleId = null, int? Environment_Id = null) => new Outputs.Servers_SearchServers
            {
                Servers = this.Query<Tables.Servers>(
                    "SELECT " + ServerColumns + " FROM Servers s WHERE" +
                    " (@ServerRoleId::int IS NULL OR EXISTS (SELECT 1 FROM ServerRolesServers rs WHERE rs.Server_Id = s.Server_Id AND rs.ServerRole_Id = @ServerRoleId))" +
                    " AND (@Environment_Id::int IS NULL OR EXISTS (SELECT 1 FROM ServersEnvironments se WHERE se.Server_Id = s.Server_Id AND se.Environment_Id = @Environment_Id))" +
                    " ORDER BY s.Server_Name",
                    new { ServerRoleId, Environment_Id })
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
            /// <summary>
            /// NULLS LAST puts environments without a Display_Order after the ordered ones; names
            /// break ties.
            /// </summary>
            private const string GetEnvironmentsSql = "SELECT " + EnvironmentColumns + EnvironmentFrom + " ORDER BY e.Display_Order NULLS LAST, e.Environment_Name";

            /// <summary>
            /// The environment and its servers.
            /// </summary>
            public Outputs.Environments_GetEnvironment Environments_GetEnvironment(int? environmentId) => this.QueryMultiple(
                "SELECT " + EnvironmentColumns + EnvironmentFrom + " WHERE e.Environment_Id = @environmentId;" +
                "SELECT " + ServerColumns + " FROM Servers s JOIN ServersEnvironments se ON se.Server_Id = s.Server_Id WHERE se.Environment_Id = @environmentId ORDER BY s.Server_Name",
                new { environmentId },
                g => new Outputs.Environments_GetEnvironment
                {
                    Environments_Extended = g.Read<Environments_Extended>().ToList(),
                    Servers = g.Read<Tables.Servers>().ToList()
                });

            public List<ServerRoles_Extended> ServerRoles_GetServerRoles() => this.Query<ServerRoles_Extended>(ServerRolesSql);
            public Task<List<ServerRoles_Extended>> ServerRoles_GetServerRolesAsync() => this.QueryAsync<ServerRoles_Extended>(ServerRolesSql);
            /// <summary>
            /// Compares lower() of both sides, so the match ignores letter case.
            /// </summary>
            public Tables.Servers Servers_GetServerByName(string Server_Name) => this.QueryFirst<Tables.Servers>("SELECT " + ServerColumns + " FROM Servers s WHERE lower(s.Server_Name) = lower(@Server_Name)", new { Server_Name });

            /// <summary>
            /// Creates the server (no id; active unless told otherwise) or updates it. A null argument leaves that
            /// value as it is; <paramref name="environmentIds"/> and <paramref name="serverRoleIds"/> (comma-separated ids)
            /// replace the server's environments and roles, <paramref name="serverRoleName"/> adds it to that role (made if missing).
            /// </summary>
            public int? Servers_CreateOrUpdateServer(string serverName, string agentConfig = null, bool? activeIndicator = null, string serverRoleName = null, string environmentIds = null, string operatingSystem = null, bool? enableTerminalServices = null, string serverRoleIds = null, int? serverId = null) => this.Scalar<int?>(
                "WITH srv AS (" +
                (serverId == null
                    ? "  INSERT INTO Servers (Server_Name, Agent_Configuration, Active_Indicator, OperatingSystem_Code, EnableTerminalServices_Indicator)" +
                      "  VALUES (@serverName, @agentConfig, COALESCE(@activeIndicator, TRUE), @operatingSystem, @enableTerminalServices) RETURNING Server_Id),"
                    : "  UPDATE Servers s SET Server_Name = COALESCE(@serverName, s.Server_Name), Agent_Configuration = COALESCE(@agentConfig, s.Agent_Configuration)," +
                      "   Active_Indicator = COALESCE(@activeIndicator, s.Active_Indicator), OperatingSystem_Code = COALESCE(@operatingSystem, s.OperatingSystem_Code), EnableTerminalServices_Indicator = COALESCE(@enableTerminalServices, s.EnableTerminalServices_Indicator)" +
                      "   WHERE s.Server_Id = @serverId RETURNING s.Server_Id),") +
                " envdel AS (DELETE FROM ServersEnvironments WHERE Server_Id = (SELECT Server_Id FROM srv) AND @environmentIds::text IS NOT NULL AND Environment_Id <> ALL (string_to_array(NULLIF(@environmentIds, ''), ',')::int[]))," +
                " envins AS (INSERT INTO ServersEnvironments (Server_Id, Environment_Id) SELECT DISTINCT (SELECT Server_Id FROM srv), x::int FROM unnest(string_to_array(NULLIF(@environmentIds, ''), ',')) x ON CONFLICT DO NOTHING)," +
                " roledel AS (DELETE FROM ServerRolesServers WHERE Server_Id = (SELECT Server_Id FROM srv) AND @serverRoleIds::text IS NOT NULL AND ServerRole_Id <> ALL (string_to_array(NULLIF(@serverRoleIds, ''), ',')::int[]))," +
                " roleins AS (INSERT INTO ServerRolesServers (ServerRole_Id, Server_Id) SELECT DISTINCT x::int, (SELECT Server_Id FROM srv) FROM unnest(string_to_array(NULLIF(@serverRoleIds, ''), ',')) x ON CONFLICT DO NOTHING)," +
                " newrole AS (INSERT INTO ServerRoles (ServerRole_Name) SELECT @serverRoleName WHERE @serverRoleName::text IS NOT NULL ON CONFLICT (ServerRole_Name) DO UPDATE SET ServerRole_Name = EXCLUDED.ServerRole_Name RETURNING ServerRole_Id)," +
                " namedrole AS (INSERT INTO ServerRolesServers (ServerRole_Id, Server_Id) SELECT (SELECT ServerRole_Id FROM newrole), (SELECT Server_Id FROM srv) WHERE @serverRoleName::text IS NOT NULL ON CONFLICT DO NOTHING)" +
                " SELECT Server_Id FROM srv",
                new { serverName, agentConfig, activeIndicator, serverRoleName, environmentIds, operatingSystem, enableTerminalServices, serverRoleIds, serverId });
            /// <summary>
            /// Runs the synchronous statement before returning, so the task is already complete and
            /// the caller is blocked for the query.
            /// </summary>
            public Task<int?> Servers_CreateOrUpdateServerAsync(string serverName, string agentConfig = null, bool? activeIndicator = null, string serverRoleName = null, string environmentIds = null, string operatingSystem = null, bool? enableTerminalServices = null, string serverRoleIds = null, int? serverId = null) =>
                Task.FromResult(this.Servers_CreateOrUpdateServer(serverName, agentConfig, activeIndicator, serverRoleName, environmentIds, operatingSystem, enableTerminalServices, serverRoleIds, serverId));

            public void Servers_DeleteServer(int Server_Id) => this.Execute("DELETE FROM Servers WHERE Server_Id = @Server_Id", new { Server_Id });
            public Task Servers_DeleteServerAsync(int Server_Id) => this.ExecuteAsync("DELETE FROM Servers WHERE Server_Id = @Server_Id", new { Server_Id });

            /// <summary>
            /// Creates the environment (no id) or updates it. A null name or display order is left as it is; the parent is
            /// set unless both the name and the display order are null (a servers-only update); a non-null
            /// <paramref name="Server_Ids_Csv"/> (comma-separated ids) replaces the environment's servers.
            /// </summary>
            public int? Environments_CreateOrUpdateEnvironment(string Environment_Name, string Server_Ids_Csv, int? Parent_Environment_Id, int? Display_Order, int? Environment_Id) => this.Scalar<int?>(
                "WITH env AS (" +
                (Environment_Id == null
                    ? "  INSERT INTO Environments (Environment_Name, Parent_Environment_Id, Display_Order) VALUES (@Environment_Name, @Parent_Environment_Id, @Display_Order) RETURNING Environment_Id),"
                    : "  UPDATE Environments e SET Environment_Name = COALESCE(@Environment_Name, e.Environment_Name), Display_Order = COALESCE(@Display_Order, e.Display_Order)," +
                      "   Parent_Environment_Id = CASE WHEN @Environment_Name::text IS NULL AND @Display_Order::int IS NULL THEN e.Parent_Environment_Id ELSE @Parent_Environment_Id END" +
                      "   WHERE e.Environment_Id = @Environment_Id RETURNING e.Environment_Id),") +
                " del AS (DELETE FROM ServersEnvironments WHERE Environment_Id = (SELECT Environment_Id FROM env) AND @Server_Ids_Csv::text IS NOT NULL AND Server_Id <> ALL (string_to_array(NULLIF(@Server_Ids_Csv, ''), ',')::int[]))," +
                " ins AS (INSERT INTO ServersEnvironments (Server_Id, Environment_Id) SELECT DISTINCT x::int, (SELECT Environment_Id FROM env) FROM unnest(string_to_array(NULLIF(@Server_Ids_Csv, ''), ',')) x ON CONFLICT DO NOTHING)" +
                " SELECT Environment_Id FROM env",
                new { Environment_Name, Server_Ids_Csv, Parent_Environment_Id, Display_Order, Environment_Id });

            /// <summary>Deletes the environment; its children move to its parent.</summary>
            public void Environments_DeleteEnvironment(int Environment_Id) => this.Execute(
                "UPDATE Environments SET Parent_Environment_Id = (SELECT Parent_Environment_Id FROM Environments WHERE Environment_Id = @Environment_Id) WHERE Parent_Environment_Id = @Environment_Id;" +
                " DELETE FROM Environments WHERE Environment_Id = @Environment_Id",
                new { Environment_Id });

            /// <summary>
            /// A null ServerRole_Id matches no role.
            /// </summary>
            public ServerRoles_Extended ServerRoles_GetServerRole(int? ServerRole_Id) => this.QueryFirst<ServerRoles_Extended>("SELECT " + ServerRoleColumns + " FROM ServerRoles r WHERE r.ServerRole_Id = @ServerRole_Id", new { ServerRole_Id });

            /// <summary>The roles with a server in the environment; every role for none.</summary>
            public List<ServerRoles_Extended> ServerRoles_SearchServerRoles(int? Environment_Id = null) => this.Query<ServerRoles_Extended>(
                "SELECT " + ServerRoleColumns + " FROM ServerRoles r WHERE @Environment_Id::int IS NULL OR EXISTS (SELECT 1 FROM ServerRolesServers rs JOIN ServersEnvironments se ON se.Server_Id = rs.Server_Id WHERE rs.ServerRole_Id = r.ServerRole_Id AND se.Environment_Id = @Environment_Id) ORDER BY r.ServerRole_Name",
                new { Environment_Id });

            /// <summary>Each role with each environment one of its servers is in, filtered by either when given.</summary>
            public List<ServerRolesEnvironments_Merged> ServerRoles_GetServerRolesEnvironments(int? Environment_Id = null, int? ServerRoleId = null) => this.Query<ServerRolesEnvironments_Merged>(
                "SELECT DISTINCT r.ServerRole_Id, r.ServerRole_Name, e.Environment_Id, e.Environment_Name FROM ServerRoles r JOIN ServerRolesServers rs ON rs.ServerRole_Id = r.ServerRole_Id" +
                " JOIN ServersEnvironments se ON se.Server_Id = rs.Server_Id JOIN Environments e ON e.Environment_Id = se.Environment_Id" +
                " WHERE (@Environment_Id::int IS NULL OR e.Environment_Id = @Environment_Id) AND (@ServerRoleId::int IS NULL OR r.ServerRole_Id = @ServerRoleId) ORDER BY r.ServerRole_Name, e.Environment_Name",
                new { Environment_Id, ServerRoleId });

            /// <summary>
            /// Creates the role (no id; an existing role of that name is used) or renames it; a non-null
            /// <paramref name="Server_Ids_Csv"/> (comma-separated ids) replaces its servers.
            /// </summary>
            public int? ServerRoles_CreateOrUpdateServerRole(string ServerRole_Name, string Server_Ids_Csv = null, int? ServerRole_Id = null) => this.Scalar<int?>(ServerRoleUpsertSql, new { ServerRole_Name, Server_Ids_Csv, ServerRole_Id });
            public Task<int?> ServerRoles_CreateOrUpdateServerRoleAsync(string ServerRole_Name, string Server_Ids_Csv = null, int? ServerRole_Id = null) => this.ScalarAsync<int?>(ServerRoleUpsertSql, new { ServerRole_Name, Server_Ids_Csv, ServerRole_Id });
            /// <summary>
            /// The upd CTE matches only when an id is given, and ins runs only when none is, so r
            /// holds the id from whichever of them ran. The CTEs share one snapshot, so del cannot
            /// see rows inserted by add. This does no harm, because del removes only servers
            /// outside the list and add inserts only servers in it. Example: the list "3,3,5" adds
            /// 3 and 5 once each through DISTINCT.
            /// </summary>
            private const string ServerRoleUpsertSql =
                "WITH upd AS (UPDATE ServerRoles SET ServerRole_Name = @ServerRole_Name WHERE ServerRole_Id = @ServerRole_Id RETURNING ServerRole_Id)," +
                " ins AS (INSERT INTO ServerRoles (ServerRole_Name) SELECT @ServerRole_Name WHERE @ServerRole_Id::int IS NULL ON CONFLICT (ServerRole_Name) DO UPDATE SET ServerRole_Name = EXCLUDED.ServerRole_Name RETURNING ServerRole_Id)," +
                " r AS (SELECT ServerRole_Id FROM upd UNION ALL SELECT ServerRole_Id FROM ins)," +
                " del AS (DELETE FROM ServerRolesServers WHERE ServerRole_Id = (SELECT ServerRole_Id FROM r) AND @Server_Ids_Csv::text IS NOT NULL AND Server_Id <> ALL (string_to_array(NULLIF(@Server_Ids_Csv, ''), ',')::int[]))," +
                " add AS (INSERT INTO ServerRolesServers (ServerRole_Id, Server_Id) SELECT DISTINCT (SELECT ServerRole_Id FROM r), x::int FROM unnest(string_to_array(NULLIF(@Server_Ids_Csv, ''), ',')) x ON CONFLICT DO NOTHING)" +
                " SELECT ServerRole_Id FROM r";

            public void ServerRoles_DeleteServerRole(int ServerRole_Id) => this.Execute("DELETE FROM ServerRoles WHERE ServerRole_Id = @ServerRole_Id", new { ServerRole_Id });

            /// <summary>Every server, environment and role, with the servers' environments and roles, and the variables.</summary>
            public Outputs.Infrastructure_GetInfrastructure Infrastructure_GetInfrastructure() => new Outputs.Infrastructure_GetInfrastructure
            {
                Servers = this.Servers_GetServers(true),
                Environments_Extended = this.Environments_GetEnvironments(),
                ServerRoles_Extended = this.ServerRoles_GetServerRoles(),
                ServersEnvironments = this.Query<ServersEnvironments>("SELECT Server_Id, Environment_Id FROM ServersEnvironments ORDER BY Server_Id, Environment_Id"),
                ServerRolesServers = this.Query<ServerRolesServers>("SELECT ServerRole_Id, Server_Id FROM ServerRolesServers ORDER BY ServerRole_Id, Server_Id"),
                Variables = this.Variables_GetVariables()
            };
        }
    }
}
