/*
 * Stores and reads database connections through static DB methods that forward to Context.Default.
 * Each read uses one projection that left-joins the application, environment and execution-server
 * names, so a connection lacking any of them is still returned, with a null name. An application
 * id of 0 or null means global. Reads treat it as no filter. Writes store it as a NULL
 * Application_Id, and reads then match that row for every application.
 */
using System.Collections.Generic;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data
{
    partial class DB
    {
        /// <summary>
        /// Example: Application_Id 5 returns the connections of application 5 plus those with a
        /// NULL Application_Id, sorted by name; 0 or null returns every connection.
        /// </summary>
        public static List<DatabaseConnections_Extended> DatabaseConnections_GetConnections(int? Application_Id) => Context.Default.DatabaseConnections_GetConnections(Application_Id);
        public static DatabaseConnections_Extended DatabaseConnections_GetConnection(int? DatabaseConnection_Id) => Context.Default.DatabaseConnections_GetConnection(DatabaseConnection_Id);
        /// <summary>
        /// A null DatabaseConnection_Id inserts, and any other id rewrites every column of that
        /// row; both return the row id. Application_Id passes through NULLIF(…, 0), so 0 and null
        /// both store NULL. No user or date is stamped here.
        /// </summary>
        public static int DatabaseConnections_CreateOrUpdateConnection(string DatabaseConnection_Name, string DatabaseConnection_Description, string DatabaseConnection_Configuration, int? ExecuteOn_Server_Id, int? Application_Id, int? Environment_Id, bool RestrictEnvironment_Indicator, int? DatabaseConnection_Id) => Context.Default.DatabaseConnections_CreateOrUpdateConnection(DatabaseConnection_Name, DatabaseConnection_Description, DatabaseConnection_Configuration, ExecuteOn_Server_Id, Application_Id, Environment_Id, RestrictEnvironment_Indicator, DatabaseConnection_Id);
        public static void DatabaseConnections_DeleteConnection(int? DatabaseConnection_Id) => Context.Default.DatabaseConnections_DeleteConnection(DatabaseConnection_Id);

        partial class Context
        {
            /// <summary>
            /// ExecuteOn_Server_Name is the joined server's Server_Name, aliased to the result
            /// column name.
            /// </summary>
            private const string DatabaseConnectionSelect =
                "SELECT c.DatabaseConnection_Id, c.DatabaseConnection_Name, c.DatabaseConnection_Description, c.DatabaseConnection_Configuration, c.Application_Id, a.Application_Name," +
                " c.Environment_Id, e.Environment_Name, c.ExecuteOn_Server_Id, s.Server_Name AS ExecuteOn_Server_Name, c.RestrictEnvironment_Indicator" +
                " FROM DatabaseConnections c LEFT JOIN Applications a ON a.Application_Id = c.Application_Id LEFT JOIN Environments e ON e.Environment_Id = c.Environment_Id" +
                " LEFT JOIN Servers s ON s.Server_Id = c.ExecuteOn_Server_Id";

            /// <summary>An application's connections and the global ones; every connection for no application (null or 0).</summary>
            public List<DatabaseConnections_Extended> DatabaseConnections_GetConnections(int? Application_Id) => this.Query<DatabaseConnections_Extended>(
                DatabaseConnectionSelect + " WHERE COALESCE(@Application_Id, 0) = 0 OR c.Application_Id IS NULL OR c.Application_Id = @Application_Id ORDER BY c.DatabaseConnection_Name",
                new { Application_Id });

            /// <summary>
            /// Same projection filtered to one id, with no application filter.
            /// </summary>
            public DatabaseConnections_Extended DatabaseConnections_GetConnection(int? DatabaseConnection_Id) => this.QueryFirst<DatabaseConnections_Extended>(
                DatabaseConnectionSelect + " WHERE c.DatabaseConnection_Id = @DatabaseConnection_Id", new { DatabaseConnection_Id });

            /// <summary>Creates the connection (no id) or updates it; an application id of 0 is global.</summary>
            public int DatabaseConnections_CreateOrUpdateConnection(string DatabaseConnection_Name, string DatabaseConnection_Description, string DatabaseConnection_Configuration, int? ExecuteOn_Server_Id, int? Application_Id, int? Environment_Id, bool RestrictEnvironment_Indicator, int? DatabaseConnection_Id) => this.Scalar<int>(
                DatabaseConnection_Id == null
                    ? "INSERT INTO DatabaseConnections (DatabaseConnection_Name, DatabaseConnection_Description, DatabaseConnection_Configuration, ExecuteOn_Server_Id, Application_Id, Environment_Id, RestrictEnvironment_Indicator)" +
                      " VALUES (@DatabaseConnection_Name, @DatabaseConnection_Description, @DatabaseConnection_Configuration, @ExecuteOn_Server_Id, NULLIF(@Application_Id, 0), @Environment_Id, @RestrictEnvironment_Indicator) RETURNING DatabaseConnection_Id"
                    : "UPDATE DatabaseConnections SET DatabaseConnection_Name = @DatabaseConnection_Name, DatabaseConnection_Description = @DatabaseConnection_Description, DatabaseConnection_Configuration = @DatabaseConnection_Configuration," +
                      " ExecuteOn_Server_Id = @ExecuteOn_Server_Id, Application_Id = NULLIF(@Application_Id, 0), Environment_Id = @Environment_Id, RestrictEnvironment_Indicator = @RestrictEnvironment_Indicator" +
                      " WHERE DatabaseConnection_Id = @DatabaseConnection_Id RETURNING DatabaseConnection_Id",
                new { DatabaseConnection_Name, DatabaseConnection_Description, DatabaseConnection_Configuration, ExecuteOn_Server_Id, Application_Id, Environment_Id, RestrictEnvironment_Indicator, DatabaseConnection_Id });

            /// <summary>
            /// Deletes only the connection row; executions queued against it already hold its name
            /// as Database_Name.
            /// </summary>
            public void DatabaseConnections_DeleteConnection(int? DatabaseConnection_Id) => this.Execute("DELETE FROM DatabaseConnections WHERE DatabaseConnection_Id = @DatabaseConnection_Id", new { DatabaseConnection_Id });
        }
    }
}
