/*
 * Reads and writes repository monitors and the last state recorded for each of their branches.
 * Each static DB method passes its arguments unchanged to the same-named method on
 * Context.Default, which runs the SQL. The monitor reads share MonitorSelect, so single and list
 * results carry the same columns. A caller can create a monitor and later update it under the id
 * that was returned. It can also record each check's result on the monitor and queue a trigger
 * execution that copies the monitor's application, plan and name.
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
            /// Holds both result sets of the one batched query, read in the order the two SELECT
            /// statements appear.
            /// </summary>
            public sealed class RepositoryMonitors_GetRepositoryMonitor
            {
                /// <summary>
                /// Kept as a list even though the query filters on one id, so an id that matches no
                /// monitor gives an empty list, not an error.
                /// </summary>
                public List<RepositoryMonitors_Extended> RepositoryMonitors_Extended { get; set; }
                /// <summary>
                /// Sorted by Branch_Name, and empty when the monitor has no recorded branch states.
                /// </summary>
                public List<RepositoryMonitorStates> RepositoryMonitorStates { get; set; }
            }
        }

        /// <summary>
        /// Synchronous read of a monitor together with its branch states, taken from the shared
        /// default context.
        /// </summary>
        public static Outputs.RepositoryMonitors_GetRepositoryMonitor RepositoryMonitors_GetRepositoryMonitor(int? RepositoryMonitor_Id) => Context.Default.RepositoryMonitors_GetRepositoryMonitor(RepositoryMonitor_Id);
        public static Task<Outputs.RepositoryMonitors_GetRepositoryMonitor> RepositoryMonitors_GetRepositoryMonitorAsync(int? RepositoryMonitor_Id) => Context.Default.RepositoryMonitors_GetRepositoryMonitorAsync(RepositoryMonitor_Id);
        /// <summary>
        /// Passing false returns inactive monitors as well; true returns only active ones.
        /// </summary>
        public static Task<List<RepositoryMonitors_Extended>> RepositoryMonitors_GetRepositoryMonitorsAsync(bool activeOnly) => Context.Default.RepositoryMonitors_GetRepositoryMonitorsAsync(activeOnly);
        /// <summary>
        /// Returns the id of the new execution row, which is also the key of the
        /// BuildTriggerExecutions row created with it.
        /// </summary>
        public static Task<int> RepositoryMonitors_CreateExecutionAsync(int RepositoryMonitor_Id) => Context.Default.RepositoryMonitors_CreateExecutionAsync(RepositoryMonitor_Id);
        /// <summary>
        /// The check time comes from the database's now(), not from the calling machine's clock.
        /// </summary>
        public static Task RepositoryMonitors_RecordCheckAsync(int RepositoryMonitor_Id, string LastCheck_Result_Text) => Context.Default.RepositoryMonitors_RecordCheckAsync(RepositoryMonitor_Id, LastCheck_Result_Text);
        public static Task RepositoryMonitors_DeleteRepositoryMonitorAsync(int RepositoryMonitor_Id) => Context.Default.RepositoryMonitors_DeleteRepositoryMonitorAsync(RepositoryMonitor_Id);
        /// <summary>
        /// A null RepositoryMonitor_Id inserts a new monitor; any other value updates that row.
        /// </summary>
        public static int RepositoryMonitors_CreateOrUpdateRepositoryMonitor(int? RepositoryMonitor_Id, string RepositoryMonitor_Name, string RepositoryMonitor_Configuration, int? Application_Id, int? ExecuteOn_Server_Id, string Plan_Name, bool Active_Indicator)
            => Context.Default.RepositoryMonitors_CreateOrUpdateRepositoryMonitor(RepositoryMonitor_Id, RepositoryMonitor_Name, RepositoryMonitor_Configuration, Application_Id, ExecuteOn_Server_Id, Plan_Name, Active_Indicator);

        partial class Context
        {
            /// <summary>
            /// LEFT JOINs keep monitors that have no application or server, and their
            /// Application_Name and ExecuteOn_Server_Name come back null. The group id is the
            /// monitor's own ApplicationGroup_Id when set, otherwise the application's group. For
            /// example, a monitor with a null group on an application in group 4 reports 4.
            /// </summary>
            private const string MonitorSelect = "SELECT m.RepositoryMonitor_Id, m.RepositoryMonitor_Name, m.RepositoryMonitor_Configuration, m.Application_Id, a.Application_Name," +
                " COALESCE(m.ApplicationGroup_Id, a.ApplicationGroup_Id) AS ApplicationGroup_Id, m.ExecuteOn_Server_Id, s.Server_Name AS ExecuteOn_Server_Name, m.Plan_Name, m.Active_Indicator, m.LastChecked_Date, m.LastCheck_Result_Text" +
                " FROM RepositoryMonitors m LEFT JOIN Applications a ON a.Application_Id = m.Application_Id LEFT JOIN Servers s ON s.Server_Id = m.ExecuteOn_Server_Id";

            /// <summary>
            /// The monitor and the last state recorded for each of its branches.
            /// </summary>
            public Outputs.RepositoryMonitors_GetRepositoryMonitor RepositoryMonitors_GetRepositoryMonitor(int? RepositoryMonitor_Id) => this.QueryMultiple(
                MonitorSelect + " WHERE m.RepositoryMonitor_Id = @RepositoryMonitor_Id;" +
                "SELECT RepositoryMonitor_Id, Branch_Name, RepositoryState_Configuration FROM RepositoryMonitorStates WHERE RepositoryMonitor_Id = @RepositoryMonitor_Id ORDER BY Branch_Name",
                new { RepositoryMonitor_Id },
                g => new Outputs.RepositoryMonitors_GetRepositoryMonitor
                {
                    RepositoryMonitors_Extended = g.Read<RepositoryMonitors_Extended>().ToList(),
                    RepositoryMonitorStates = g.Read<RepositoryMonitorStates>().ToList()
                });
            /// <summary>
            /// Runs the synchronous query on a thread-pool thread; the database call itself is not
            /// asynchronous.
            /// </summary>
            public Task<Outputs.RepositoryMonitors_GetRepositoryMonitor> RepositoryMonitors_GetRepositoryMonitorAsync(int? RepositoryMonitor_Id) => Task.Run(() => this.RepositoryMonitors_GetRepositoryMonitor(RepositoryMonitor_Id));

            public Task<List<RepositoryMonitors_Extended>> RepositoryMonitors_GetRepositoryMonitorsAsync(bool activeOnly) => this.QueryAsync<RepositoryMonitors_Extended>(
                MonitorSelect + " WHERE m.Active_Indicator OR NOT @activeOnly ORDER BY m.RepositoryMonitor_Name", new { activeOnly });

            /// <summary>
            /// Records when the monitor was last checked and what the check found.
            /// </summary>
            public Task RepositoryMonitors_RecordCheckAsync(int RepositoryMonitor_Id, string LastCheck_Result_Text) => this.ExecuteAsync(
                "UPDATE RepositoryMonitors SET LastChecked_Date = now(), LastCheck_Result_Text = @LastCheck_Result_Text WHERE RepositoryMonitor_Id = @RepositoryMonitor_Id",
                new { RepositoryMonitor_Id, LastCheck_Result_Text });

            /// <summary>
            /// Queues a pending build trigger execution (mode T) of the monitor, which runs its script or
            /// creates a build of its application; returns its id.
            /// </summary>
            public Task<int> RepositoryMonitors_CreateExecutionAsync(int RepositoryMonitor_Id) => this.ScalarAsync<int>(
                "WITH m AS (SELECT RepositoryMonitor_Id, RepositoryMonitor_Name, Application_Id, Plan_Name FROM RepositoryMonitors WHERE RepositoryMonitor_Id = @RepositoryMonitor_Id)," +
                " e AS (INSERT INTO Executions (ExecutionMode_Code, ExecutionRunState_Code, Application_Id) SELECT 'T', 'P', Application_Id FROM m RETURNING Execution_Id)" +
                " INSERT INTO BuildTriggerExecutions (Execution_Id, Plan_Name, RepositoryMonitor_Id, RepositoryMonitor_Name)" +
                " SELECT e.Execution_Id, m.Plan_Name, m.RepositoryMonitor_Id, m.RepositoryMonitor_Name FROM e, m RETURNING Execution_Id",
                new { RepositoryMonitor_Id });

            /// <summary>
            /// Removes only the RepositoryMonitors row; an unknown id deletes nothing.
            /// </summary>
            public Task RepositoryMonitors_DeleteRepositoryMonitorAsync(int RepositoryMonitor_Id) => this.ExecuteAsync("DELETE FROM RepositoryMonitors WHERE RepositoryMonitor_Id = @RepositoryMonitor_Id", new { RepositoryMonitor_Id });

            /// <summary>
            /// Saves a monitor (a new one when the id is null) and returns its id. Branch states
            /// and the last check are kept when an existing monitor is saved again.
            /// </summary>
            public int RepositoryMonitors_CreateOrUpdateRepositoryMonitor(int? RepositoryMonitor_Id, string RepositoryMonitor_Name, string RepositoryMonitor_Configuration, int? Application_Id, int? ExecuteOn_Server_Id, string Plan_Name, bool Active_Indicator)
            {
                // One parameter object serves both statements; the INSERT never references
                // @RepositoryMonitor_Id, so the null value there is unused.
                var args = new { RepositoryMonitor_Id, RepositoryMonitor_Name, RepositoryMonitor_Configuration, Application_Id, ExecuteOn_Server_Id, Plan_Name, Active_Indicator };
                // A null id is the only signal to create a monitor rather than update one.
                if (RepositoryMonitor_Id == null)
                {
                    // RETURNING hands back the id the database generated for the new row.
                    return this.Scalar<int>(
                        "INSERT INTO RepositoryMonitors (RepositoryMonitor_Name, RepositoryMonitor_Configuration, Application_Id, ExecuteOn_Server_Id, Plan_Name, Active_Indicator)" +
                        " VALUES (@RepositoryMonitor_Name, @RepositoryMonitor_Configuration, @Application_Id, @ExecuteOn_Server_Id, @Plan_Name, @Active_Indicator) RETURNING RepositoryMonitor_Id",
                        args);
                }

                // Rewrites only the editable columns, leaving LastChecked_Date,
                // LastCheck_Result_Text and the branch states untouched. If no row has this id,
                // the statement changes nothing.
                this.Execute(
                    "UPDATE RepositoryMonitors SET RepositoryMonitor_Name = @RepositoryMonitor_Name, RepositoryMonitor_Configuration = @RepositoryMonitor_Configuration," +
                    " Application_Id = @Application_Id, ExecuteOn_Server_Id = @ExecuteOn_Server_Id, Plan_Name = @Plan_Name, Active_Indicator = @Active_Indicator" +
                    " WHERE RepositoryMonitor_Id = @RepositoryMonitor_Id",
                    args);
                // The caller's own id is returned whether or not the UPDATE matched a row.
                return RepositoryMonitor_Id.Value;
            }
        }
    }
}
