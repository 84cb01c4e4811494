using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data
{
    partial class DB
    {
        public static RetentionPolicies_Extended RetentionPolicies_GetRetentionPolicy(int? RetentionPolicy_Id) => Context.Default.RetentionPolicies_GetRetentionPolicy(RetentionPolicy_Id);
        public static Task<RetentionPolicies_Extended> RetentionPolicies_GetRetentionPolicyAsync(int? RetentionPolicy_Id) => Context.Default.RetentionPolicies_GetRetentionPolicyAsync(RetentionPolicy_Id);
        public static Task<List<RetentionPolicies_Extended>> RetentionPolicies_GetDuePoliciesAsync() => Context.Default.RetentionPolicies_GetDuePoliciesAsync();
        public static Task<int> RetentionPolicies_CreateExecutionAsync(int RetentionPolicy_Id) => Context.Default.RetentionPolicies_CreateExecutionAsync(RetentionPolicy_Id);

        partial class Context
        {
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
        }
    }
}
