/*
 * Exposes change-script and agent-connection data as static DB methods that forward to
 * Context.Default, while the nested Context holds the PostgreSQL text and the parameter objects.
 * Change scripts are read through one shared SELECT that joins application, release and optional
 * deployable names. Writes turn an application id plus a release number into a Release_Id inside
 * the SQL. Queuing a script run copies the script's name and text into
 * DatabaseChangeScriptExecutions alongside a new Executions row. Those writes record the signed-in
 * user through CurrentScriptUserName.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data
{
    partial class DB
    {
        /// <summary>
        /// Each static entry point passes its arguments unchanged to the same-named method on
        /// Context.Default.
        /// </summary>
        public static DatabaseChangeScriptExecutions_Extended DatabaseChangeScripts_GetExecution(int executionId) => Context.Default.DatabaseChangeScripts_GetExecution(executionId);
        public static List<DatabaseChangeScripts_Extended> DatabaseChangeScripts_GetChangeScripts(int? Application_Id, string Release_Number = null, bool? IncludeInactive_Indicator = null, int? Count = null) => Context.Default.DatabaseChangeScripts_GetChangeScripts(Application_Id, Release_Number, IncludeInactive_Indicator, Count);
        public static Task<List<DatabaseChangeScripts_Extended>> DatabaseChangeScripts_GetChangeScriptsAsync(int? Application_Id, string Release_Number = null, bool? IncludeInactive_Indicator = null, int? Count = null) => Context.Default.DatabaseChangeScripts_GetChangeScriptsAsync(Application_Id, Release_Number, IncludeInactive_Indicator, Count);
        public static DatabaseChangeScripts_Extended DatabaseChangeScripts_GetChangeScript(int? Script_Id) => Context.Default.DatabaseChangeScripts_GetChangeScript(Script_Id);
        /// <summary>
        /// A null Script_Id inserts; any other value updates the row with that id, and the id is
        /// returned either way. The release is looked up from Application_Id and Release_Number. On
        /// update, a number that matches no release of that application keeps the stored
        /// Release_Id, and Application_Id is used only for that lookup. An empty Group_Name is
        /// stored as NULL, and the change is stamped with CurrentScriptUserName (and now() on
        /// update).
        /// </summary>
        public static int DatabaseChangeScripts_CreateOrUpdateChangeScript(int? Application_Id, string Release_Number, int? Deployable_Id, string Script_Name, string Script_Text, bool Active_Indicator, string Group_Name, int? Script_Id) => Context.Default.DatabaseChangeScripts_CreateOrUpdateChangeScript(Application_Id, Release_Number, Deployable_Id, Script_Name, Script_Text, Active_Indicator, Group_Name, Script_Id);
        public static void DatabaseChangeScripts_DeleteChangeScript(int? Script_Id) => Context.Default.DatabaseChangeScripts_DeleteChangeScript(Script_Id);
        /// <summary>
        /// Script_Id arrives as text and goes through int.Parse, so it must be a decimal integer;
        /// null or other text throws before any SQL runs. In the SQL, src pairs the script with the
        /// connection, so it is empty when either is missing, and then neither insert adds a row.
        /// The Executions row gets mode D, the script's application and release, and the given
        /// environment or else the connection's. The detail row reuses ex's returned Execution_Id
        /// and stores the connection name as Database_Name.
        /// </summary>
        public static int? DatabaseChangeScripts_CreateExecution(int DatabaseConnection_Id, string Script_Id, int? Environment_Id) => Context.Default.DatabaseChangeScripts_CreateExecution(DatabaseConnection_Id, Script_Id, Environment_Id);

        /// <summary>
        /// Rows are ordered by Established_Date and then by id, both descending, so rows with equal
        /// dates still come back in a fixed order; a null Count returns every row.
        /// </summary>
        public static List<AgentConnections> AgentConnections_GetConnections(int? Count = null) => Context.Default.AgentConnections_GetConnections(Count);
        public static void AgentConnections_DeleteConnection(int AgentConnection_Id) => Context.Default.AgentConnections_DeleteConnection(AgentConnection_Id);

        partial class Context
        {
            /// <summary>
            /// Joins the generic execution row with its change-script detail row; the database
            /// name, script name and text are the copies stored when the execution was queued, not
            /// the script's current values.
            /// </summary>
            public DatabaseChangeScriptExecutions_Extended DatabaseChangeScripts_GetExecution(int executionId) => this.QueryFirst<DatabaseChangeScriptExecutions_Extended>(
                "SELECT x.*, d.Database_Name, d.Script_Name, d.Script_Text FROM Executions_Extended x JOIN DatabaseChangeScriptExecutions d ON d.Execution_Id = x.Execution_Id WHERE x.Execution_Id = @executionId",
                new { executionId });

            /// <summary>
            /// Shared projection for single and listed scripts. Releases is inner-joined, so a
            /// script whose Release_Id matches no release is not returned. Deployables is
            /// left-joined, so a script without a deployable comes back with a null
            /// Deployable_Name. Release_Name falls back to the release number when the release has
            /// no name.
            /// </summary>
            private const string ChangeScriptSelect =
                "SELECT s.Script_Id, s.Script_Guid, s.Application_Id, a.Application_Name, s.Release_Id, r.Release_Number, COALESCE(r.Release_Name, r.Release_Number) AS Release_Name, r.Release_Sequence::bigint AS Numeric_Release_Number," +
                " s.Deployable_Id, d.Deployable_Name, s.Script_Name, s.Script_Text, s.Active_Indicator, s.Group_Name, s.ModifiedOn_Date, s.ModifiedBy_User_Name" +
                " FROM DatabaseChangeScripts s JOIN Applications a ON a.Application_Id = s.Application_Id" +
                " JOIN Releases r ON r.Release_Id = s.Release_Id LEFT JOIN Deployables d ON d.Deployable_Id = s.Deployable_Id";
            private const string ChangeScriptsSql = ChangeScriptSelect +
                " WHERE (@Application_Id::int IS NULL OR s.Application_Id = @Application_Id) AND (@Release_Number::text IS NULL OR r.Release_Number = @Release_Number)" +
                " AND (s.Active_Indicator OR COALESCE(@IncludeInactive_Indicator, FALSE))" +
                " ORDER BY r.Release_Sequence DESC NULLS LAST, s.Script_Name LIMIT @Count";
            private const string ChangeScriptReleaseIdSql = "(SELECT Release_Id FROM Releases WHERE Application_Id = @Application_Id AND Release_Number = @Release_Number)";

            /// <summary>The application's scripts (of the release when given; active only unless told otherwise), newest release first; <paramref name="Count"/> of them when given.</summary>
            public List<DatabaseChangeScripts_Extended> DatabaseChangeScripts_GetChangeScripts(int? Application_Id, string Release_Number = null, bool? IncludeInactive_Indicator = null, int? Count = null) =>
                this.Query<DatabaseChangeScripts_Extended>(ChangeScriptsSql, new { Application_Id, Release_Number, IncludeInactive_Indicator, Count });
            /// <summary>
            /// Same SQL and parameters as DatabaseChangeScripts_GetChangeScripts, run through
            /// QueryAsync.
            /// </summary>
            public Task<List<DatabaseChangeScripts_Extended>> DatabaseChangeScripts_GetChangeScriptsAsync(int? Application_Id, string Release_Number = null, bool? IncludeInactive_Indicator = null, int? Count = null) =>
                this.QueryAsync<DatabaseChangeScripts_Extended>(ChangeScriptsSql, new { Application_Id, Release_Number, IncludeInactive_Indicator, Count });

            /// <summary>
            /// Uses the shared projection without the active filter, so an inactive script is still
            /// returned by its id.
            /// </summary>
            public DatabaseChangeScripts_Extended DatabaseChangeScripts_GetChangeScript(int? Script_Id) => this.QueryFirst<DatabaseChangeScripts_Extended>(ChangeScriptSelect + " WHERE s.Script_Id = @Script_Id", new { Script_Id });

            /// <summary>Creates the script (no id) or updates it, recording who changed it and when.</summary>
            public int DatabaseChangeScripts_CreateOrUpdateChangeScript(int? Application_Id, string Release_Number, int? Deployable_Id, string Script_Name, string Script_Text, bool Active_Indicator, string Group_Name, int? Script_Id) => this.Scalar<int>(
                Script_Id == null
                    ? "INSERT INTO DatabaseChangeScripts (Application_Id, Release_Id, Deployable_Id, Script_Name, Script_Text, Active_Indicator, Group_Name, ModifiedBy_User_Name)" +
                      " VALUES (@Application_Id, " + ChangeScriptReleaseIdSql + ", @Deployable_Id, @Script_Name, @Script_Text, @Active_Indicator, NULLIF(@Group_Name, ''), @user) RETURNING Script_Id"
                    : "UPDATE DatabaseChangeScripts SET Release_Id = COALESCE(" + ChangeScriptReleaseIdSql + ", Release_Id), Deployable_Id = @Deployable_Id, Script_Name = @Script_Name, Script_Text = @Script_Text, Active_Indicator = @Active_Indicator," +
                      " Group_Name = NULLIF(@Group_Name, ''), ModifiedOn_Date = now(), ModifiedBy_User_Name = @user WHERE Script_Id = @Script_Id RETURNING Script_Id",
                new { Application_Id, Release_Number, Deployable_Id, Script_Name, Script_Text, Active_Indicator, Group_Name, Script_Id, user = CurrentScriptUserName });

            /// <summary>
            /// Removes only the script row; executions already queued from it keep the name and
            /// text copied when they were created.
            /// </summary>
            public void DatabaseChangeScripts_DeleteChangeScript(int? Script_Id) => this.Execute("DELETE FROM DatabaseChangeScripts WHERE Script_Id = @Script_Id", new { Script_Id });

            /// <summary>
            /// Queues a pending change script execution (mode D) of the script against the connection, in the given
            /// environment or else the connection's; returns its id, or null when the script or connection is missing.
            /// </summary>
            public int? DatabaseChangeScripts_CreateExecution(int DatabaseConnection_Id, string Script_Id, int? Environment_Id) => this.Scalar<int?>(
                "WITH src AS (SELECT s.Application_Id, s.Script_Name, s.Script_Text, c.DatabaseConnection_Name, COALESCE(@Environment_Id, c.Environment_Id) AS Environment_Id," +
                "   s.Release_Id" +
                "   FROM DatabaseChangeScripts s, DatabaseConnections c WHERE s.Script_Id = @scriptId AND c.DatabaseConnection_Id = @DatabaseConnection_Id)," +
                " ex AS (INSERT INTO Executions (ExecutionMode_Code, Application_Id, Release_Id, Environment_Id, CreatedBy_User_Name)" +
                "   SELECT 'D', Application_Id, Release_Id, Environment_Id, @user FROM src RETURNING Execution_Id)," +
                " d AS (INSERT INTO DatabaseChangeScriptExecutions (Execution_Id, Database_Name, Script_Name, Script_Text)" +
                "   SELECT ex.Execution_Id, src.DatabaseConnection_Name, src.Script_Name, src.Script_Text FROM ex, src)" +
                " SELECT Execution_Id FROM ex",
                new { DatabaseConnection_Id, scriptId = int.Parse(Script_Id), Environment_Id, user = CurrentScriptUserName });

            /// <summary>The newest agent connections first; <paramref name="Count"/> of them when given.</summary>
            public List<AgentConnections> AgentConnections_GetConnections(int? Count = null) => this.Query<AgentConnections>(
                "SELECT AgentConnection_Id, FromAddress_Text, ConnectionStatus_Code, Details_Text, Established_Date, Disconnected_Date FROM AgentConnections ORDER BY Established_Date DESC, AgentConnection_Id DESC LIMIT @Count",
                new { Count });
            public void AgentConnections_DeleteConnection(int AgentConnection_Id) => this.Execute("DELETE FROM AgentConnections WHERE AgentConnection_Id = @AgentConnection_Id", new { AgentConnection_Id });

            /// <summary>The signed-in user's name, or null for none.</summary>
            private static string CurrentScriptUserName
            {
                get
                {
                    // Null when there is no user context or the user is anonymous; otherwise the
                    // name from UserInfo, which is also null when UserInfo is null. The result
                    // fills ModifiedBy_User_Name and CreatedBy_User_Name.
                    var user = Privobex.Security.UserContext.Current;
                    return user == null || user.IsAnonymous ? null : user.UserInfo?.Name;
                }
            }
        }
    }
}
