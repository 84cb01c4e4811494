/*
 * Stores retention policies and decides which ones are due to run. The static DB methods forward
 * to Context.Default, where every read shares PolicySelect. The due query is meant to pair with
 * the execution method: the due query picks active policies inside their UTC purge window, and
 * creating an execution stamps LastRun_Date. That stamp keeps the same policy out of the due list
 * for the next 23 hours. Policies are created when no id is given and updated otherwise.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data
{
    partial class DB
    {
        /// <summary>
        /// Reads the first row of PolicySelect matching the id.
        /// </summary>
        public static RetentionPolicies_Extended RetentionPolicies_GetRetentionPolicy(int? RetentionPolicy_Id) => Context.Default.RetentionPolicies_GetRetentionPolicy(RetentionPolicy_Id);
        /// <summary>
        /// Asynchronous counterpart of the single-policy read, using an asynchronous query instead
        /// of wrapping the synchronous one.
        /// </summary>
        public static Task<RetentionPolicies_Extended> RetentionPolicies_GetRetentionPolicyAsync(int? RetentionPolicy_Id) => Context.Default.RetentionPolicies_GetRetentionPolicyAsync(RetentionPolicy_Id);
        /// <summary>
        /// A policy is due when it is active, its window contains the current UTC minute, and
        /// LastRun_Date is null or older than 23 hours. The window test computes ((minutes since
        /// UTC midnight) − start + 1440) % 1440 &lt; duration; adding 1440 keeps the value
        /// non-negative, so windows crossing midnight work. For example, with start 1380 and
        /// duration 120, 00:30 gives (30 − 1380 + 1440) % 1440 = 90, which is due. At 02:00 the
        /// result is 180, which is not due.
        /// </summary>
        public static Task<List<RetentionPolicies_Extended>> RetentionPolicies_GetDuePoliciesAsync() => Context.Default.RetentionPolicies_GetDuePoliciesAsync();
        /// <summary>
        /// Data-modifying statements inside a PostgreSQL WITH run even when the final SELECT does
        /// not reference them, so r and p take effect. The Executions row is built from VALUES and
        /// does not depend on the policy row existing. Unlike a trigger execution, it gets
        /// Start_Date set at creation.
        /// </summary>
        public static Task<int> RetentionPolicies_CreateExecutionAsync(int RetentionPolicy_Id) => Context.Default.RetentionPolicies_CreateExecutionAsync(RetentionPolicy_Id);
        public static List<RetentionPolicies_Extended> RetentionPolicies_GetRetentionPolicies(Privobex.Data.YNIndicator IncludeInactive_Indicator) => Context.Default.RetentionPolicies_GetRetentionPolicies(IncludeInactive_Indicator);
        /// <summary>
        /// RetentionPolicy_Id comes last and defaults to null, so omitting it creates a new policy.
        /// </summary>
        public static int RetentionPolicies_CreateOrUpdateRetentionPolicy(string RetentionPolicy_Name, string PurgeType_Code, int? PurgeIn_Application_Id, int? PurgeIn_ApplicationGroup_Id, bool PurgeIn_OnlyDeployedReleases_Indicator, bool PurgeIn_OnlyRejectedBuilds_Indicator, bool? PurgeOrphanedArtifacts_Indicator, string PurgeIn_Pipeline_Name, int? PurgeIn_Environment_Id, int? Retention_Count, long? Retention_Size, int? Retention_Days_Count, int? PurgeWindow_Start_Minutes, int? PurgeWindow_Duration_Minutes, bool Active_Indicator, int? RetentionPolicy_Id = null)
            => Context.Default.RetentionPolicies_CreateOrUpdateRetentionPolicy(RetentionPolicy_Name, PurgeType_Code, PurgeIn_Application_Id, PurgeIn_ApplicationGroup_Id, PurgeIn_OnlyDeployedReleases_Indicator, PurgeIn_OnlyRejectedBuilds_Indicator, PurgeOrphanedArtifacts_Indicator, PurgeIn_Pipeline_Name, PurgeIn_Environment_Id, Retention_Count, Retention_Size, Retention_Days_Count, PurgeWindow_Start_Minutes, PurgeWindow_Duration_Minutes, Active_Indicator, RetentionPolicy_Id);
        /// <summary>
        /// Deletes only the RetentionPolicies row with this id; an unknown id deletes nothing.
        /// </summary>
        public static void RetentionPolicies_DeleteRetentionPolicy(int RetentionPolicy_Id) => Context.Default.RetentionPolicies_DeleteRetentionPolicy(RetentionPolicy_Id);

        partial class Context
        {
            /// <summary>
            /// Reads the table without joins; LastRun_Date is included because the due query
            /// filters on it.
            /// </summary>
            private const string PolicySelect = "SELECT RetentionPolicy_Id, RetentionPolicy_Name, PurgeType_Code, PurgeIn_Application_Id, PurgeIn_ApplicationGroup_Id, PurgeIn_OnlyDeployedReleases_Indicator," +
                " PurgeIn_OnlyRejectedBuilds_Indicator, PurgeOrphanedArtifacts_Indicator, PurgeIn_Pipeline_Name, PurgeIn_Environment_Id, Retention_Count, Retention_Size, Retention_Days_Count," +
                " PurgeWindow_Start_Minutes, PurgeWindow_Duration_Minutes, Active_Indicator, LastRun_Date FROM RetentionPolicies";

            public RetentionPolicies_Extended RetentionPolicies_GetRetentionPolicy(int? RetentionPolicy_Id) => this.QueryFirst<RetentionPolicies_Extended>(PolicySelect + " WHERE RetentionPolicy_Id = @RetentionPolicy_Id", new { RetentionPolicy_Id });
            public Task<RetentionPolicies_Extended> RetentionPolicies_GetRetentionPolicyAsync(int? RetentionPolicy_Id) => this.QueryFirstAsync<RetentionPolicies_Extended>(PolicySelect + " WHERE RetentionPolicy_Id = @RetentionPolicy_Id", new { RetentionPolicy_Id });

            /// <summary>
            /// Active policies that are due: inside their purge window (UTC minutes from midnight;
            /// a policy without a window may run at any time) and not run in the last 23 hours,
            /// so each runs once a day.
            /// </summary>
            public Task<List<RetentionPolicies_Extended>> RetentionPolicies_GetDuePoliciesAsync() => this.QueryAsync<RetentionPolicies_Extended>(
                PolicySelect + " WHERE Active_Indicator" +
                " AND (PurgeWindow_Start_Minutes IS NULL OR PurgeWindow_Duration_Minutes IS NULL" +
                "      OR ((EXTRACT(HOUR FROM now() AT TIME ZONE 'UTC')::int * 60 + EXTRACT(MINUTE FROM now() AT TIME ZONE 'UTC')::int - PurgeWindow_Start_Minutes + 1440) % 1440) < PurgeWindow_Duration_Minutes)" +
                " AND (LastRun_Date IS NULL OR LastRun_Date < now() - INTERVAL '23 hours')" +
                " ORDER BY RetentionPolicy_Id");

            /// <summary>
            /// Creates a pending retention policy execution (mode "R") for the policy in the
            /// executions area's tables and records the run on the policy; returns the execution id.
            /// </summary>
            public Task<int> RetentionPolicies_CreateExecutionAsync(int RetentionPolicy_Id) => this.ScalarAsync<int>(
                "WITH e AS (INSERT INTO Executions (ExecutionMode_Code, ExecutionRunState_Code, Start_Date) VALUES ('R', 'P', now()) RETURNING Execution_Id)," +
                " r AS (INSERT INTO RetentionPolicyExecutions (Execution_Id, RetentionPolicy_Id) SELECT Execution_Id, @RetentionPolicy_Id FROM e)," +
                " p AS (UPDATE RetentionPolicies SET LastRun_Date = now() WHERE RetentionPolicy_Id = @RetentionPolicy_Id)" +
                " SELECT Execution_Id FROM e",
                new { RetentionPolicy_Id });

            /// <summary>
            /// Every policy by name (inactive ones too when <paramref name="IncludeInactive_Indicator"/> is Y).
            /// </summary>
            public List<RetentionPolicies_Extended> RetentionPolicies_GetRetentionPolicies(Privobex.Data.YNIndicator IncludeInactive_Indicator) => this.Query<RetentionPolicies_Extended>(
                PolicySelect + " WHERE Active_Indicator OR @IncludeInactive ORDER BY RetentionPolicy_Name, RetentionPolicy_Id",
                new { IncludeInactive = (bool)IncludeInactive_Indicator });

            /// <summary>
            /// Creates the policy (no id) or updates it; returns its id.
            /// </summary>
            public int RetentionPolicies_CreateOrUpdateRetentionPolicy(string RetentionPolicy_Name, string PurgeType_Code, int? PurgeIn_Application_Id, int? PurgeIn_ApplicationGroup_Id, bool PurgeIn_OnlyDeployedReleases_Indicator, bool PurgeIn_OnlyRejectedBuilds_Indicator, bool? PurgeOrphanedArtifacts_Indicator, string PurgeIn_Pipeline_Name, int? PurgeIn_Environment_Id, int? Retention_Count, long? Retention_Size, int? Retention_Days_Count, int? PurgeWindow_Start_Minutes, int? PurgeWindow_Duration_Minutes, bool Active_Indicator, int? RetentionPolicy_Id = null)
            {
                // One parameter object is shared by the INSERT and the UPDATE. Null purge-window
                // values are stored as NULL, and the due query treats a missing start or duration
                // as "any time".
                var args = new
                {
                    RetentionPolicy_Id, RetentionPolicy_Name, PurgeType_Code, PurgeIn_Application_Id, PurgeIn_ApplicationGroup_Id, PurgeIn_OnlyDeployedReleases_Indicator,
                    PurgeIn_OnlyRejectedBuilds_Indicator, PurgeOrphanedArtifacts_Indicator, PurgeIn_Pipeline_Name, PurgeIn_Environment_Id, Retention_Count, Retention_Size,
                    Retention_Days_Count, PurgeWindow_Start_Minutes, PurgeWindow_Duration_Minutes, Active_Indicator
                };
                // No id means create; any value means update that policy.
                if (RetentionPolicy_Id == null)
                {
                    // Inserts every editable column and returns the generated RetentionPolicy_Id;
                    // LastRun_Date is not set, so a new active policy is due as soon as its window
                    // opens.
                    return this.Scalar<int>(
                        "INSERT INTO RetentionPolicies (RetentionPolicy_Name, PurgeType_Code, PurgeIn_Application_Id, PurgeIn_ApplicationGroup_Id, PurgeIn_OnlyDeployedReleases_Indicator," +
                        " PurgeIn_OnlyRejectedBuilds_Indicator, PurgeOrphanedArtifacts_Indicator, PurgeIn_Pipeline_Name, PurgeIn_Environment_Id, Retention_Count, Retention_Size, Retention_Days_Count," +
                        " PurgeWindow_Start_Minutes, PurgeWindow_Duration_Minutes, Active_Indicator)" +
                        " VALUES (@RetentionPolicy_Name, @PurgeType_Code, @PurgeIn_Application_Id, @PurgeIn_ApplicationGroup_Id, @PurgeIn_OnlyDeployedReleases_Indicator," +
                        " @PurgeIn_OnlyRejectedBuilds_Indicator, @PurgeOrphanedArtifacts_Indicator, @PurgeIn_Pipeline_Name, @PurgeIn_Environment_Id, @Retention_Count, @Retention_Size, @Retention_Days_Count," +
                        " @PurgeWindow_Start_Minutes, @PurgeWindow_Duration_Minutes, @Active_Indicator) RETURNING RetentionPolicy_Id",
                        args);
                }

                // Overwrites every editable column but not LastRun_Date, so saving a policy does
                // not reset its once-a-day schedule. An id that matches no row changes nothing.
                this.Execute(
                    "UPDATE RetentionPolicies SET RetentionPolicy_Name = @RetentionPolicy_Name, PurgeType_Code = @PurgeType_Code, PurgeIn_Application_Id = @PurgeIn_Application_Id," +
                    " PurgeIn_ApplicationGroup_Id = @PurgeIn_ApplicationGroup_Id, PurgeIn_OnlyDeployedReleases_Indicator = @PurgeIn_OnlyDeployedReleases_Indicator," +
                    " PurgeIn_OnlyRejectedBuilds_Indicator = @PurgeIn_OnlyRejectedBuilds_Indicator, PurgeOrphanedArtifacts_Indicator = @PurgeOrphanedArtifacts_Indicator," +
                    " PurgeIn_Pipeline_Name = @PurgeIn_Pipeline_Name, PurgeIn_Environment_Id = @PurgeIn_Environment_Id, Retention_Count = @Retention_Count, Retention_Size = @Retention_Size," +
                    " Retention_Days_Count = @Retention_Days_Count, PurgeWindow_Start_Minutes = @PurgeWindow_Start_Minutes, PurgeWindow_Duration_Minutes = @PurgeWindow_Duration_Minutes," +
                    " Active_Indicator = @Active_Indicator WHERE RetentionPolicy_Id = @RetentionPolicy_Id",
                    args);
                // Returns the id the caller passed, whether or not the UPDATE matched a row.
                return RetentionPolicy_Id.Value;
            }

            /// <summary>
            /// Removes only the RetentionPolicies row; any cleanup of related execution rows is
            /// left to the database.
            /// </summary>
            public void RetentionPolicies_DeleteRetentionPolicy(int RetentionPolicy_Id) => this.Execute("DELETE FROM RetentionPolicies WHERE RetentionPolicy_Id = @RetentionPolicy_Id", new { RetentionPolicy_Id });
        }
    }
}
