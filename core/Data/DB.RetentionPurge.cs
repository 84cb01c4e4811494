using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data
{
    partial class DB
    {
        public static Task<int> RetentionPurge_PurgeExecutionsAsync(RetentionPolicies_Extended policy) => Context.Default.RetentionPurge_PurgeExecutionsAsync(policy);
        public static Task<int> RetentionPurge_PurgeBuildsAsync(RetentionPolicies_Extended policy) => Context.Default.RetentionPurge_PurgeBuildsAsync(policy);
        public static Task<int> RetentionPurge_PurgeReleasesAsync(RetentionPolicies_Extended policy) => Context.Default.RetentionPurge_PurgeReleasesAsync(policy);

        partial class Context
        {
            // What a policy keeps of the rows that match its filters, newest first (n = rank, size = bytes
            // up to and including the row): the newest Retention_Count, those of the last
            // Retention_Days_Count days, and (for executions) the newest up to Retention_Size MB of log. A row kept by
            // none of the limits that are set is purged.
            private const string PurgeKept =
                " WHERE NOT ((@Retention_Count IS NOT NULL AND n <= @Retention_Count)" +
                " OR (@Retention_Days_Count IS NOT NULL AND d > now() - make_interval(days => @Retention_Days_Count))" +
                " OR (@Retention_Size IS NOT NULL AND size <= @Retention_Size * 1048576))";

            private const string PurgeInFilters =
                " AND (@PurgeIn_Application_Id IS NULL OR a.Application_Id = @PurgeIn_Application_Id)" +
                " AND (@PurgeIn_ApplicationGroup_Id IS NULL OR a.ApplicationGroup_Id = @PurgeIn_ApplicationGroup_Id)" +
                " AND (NOT @PurgeIn_OnlyDeployedReleases_Indicator OR r.ReleaseStatus_Code = 'D')";

            private static object PurgeArgs(RetentionPolicies_Extended p, bool bySize = false) => new
            {
                p.PurgeIn_Application_Id,
                p.PurgeIn_ApplicationGroup_Id,
                p.PurgeIn_OnlyDeployedReleases_Indicator,
                p.PurgeIn_OnlyRejectedBuilds_Indicator,
                p.PurgeIn_Pipeline_Name,
                p.PurgeIn_Environment_Id,
                p.Retention_Count,
                p.Retention_Days_Count,
                Retention_Size = bySize ? p.Retention_Size : null
            };

            /// <summary>
            /// Deletes the completed executions (with their logs) that the policy does not keep; returns how many.
            /// </summary>
            public Task<int> RetentionPurge_PurgeExecutionsAsync(RetentionPolicies_Extended policy) => this.ExecuteAsync(
                "WITH c AS (SELECT e.Execution_Id, e.Start_Date AS d," +
                "  ROW_NUMBER() OVER (ORDER BY e.Start_Date DESC, e.Execution_Id DESC) AS n," +
                "  SUM((SELECT COALESCE(SUM(octet_length(l.LogEntry_Text)), 0) FROM ExecutionLogEntries l WHERE l.Execution_Id = e.Execution_Id))" +
                "   OVER (ORDER BY e.Start_Date DESC, e.Execution_Id DESC) AS size" +
                " FROM Executions e" +
                " LEFT JOIN Applications a ON a.Application_Id = e.Application_Id" +
                " LEFT JOIN Releases r ON r.Release_Id = e.Release_Id" +
                " LEFT JOIN Builds b ON b.Build_Id = e.Build_Id" +
                " WHERE e.ExecutionRunState_Code = 'C'" + PurgeInFilters +
                " AND (NOT @PurgeIn_OnlyRejectedBuilds_Indicator OR b.BuildStatus_Code = 'R')" +
                " AND (@PurgeIn_Pipeline_Name IS NULL OR COALESCE(b.Pipeline_Name, r.Pipeline_Name) = @PurgeIn_Pipeline_Name)" +
                " AND (@PurgeIn_Environment_Id IS NULL OR e.Environment_Id = @PurgeIn_Environment_Id))" +
                " DELETE FROM Executions WHERE Execution_Id IN (SELECT Execution_Id FROM c" + PurgeKept + ")",
                PurgeArgs(policy, true));

            /// <summary>
            /// Deletes the builds (with their executions, promotions and scheduled promotions) that the policy does not keep; returns how many.
            /// </summary>
            public Task<int> RetentionPurge_PurgeBuildsAsync(RetentionPolicies_Extended policy) => this.ExecuteAsync(
                "WITH c AS (SELECT b.Build_Id, b.CreatedOn_Date AS d, ROW_NUMBER() OVER (ORDER BY b.CreatedOn_Date DESC, b.Build_Id DESC) AS n, NULL::bigint AS size" +
                " FROM Builds b" +
                " JOIN Releases r ON r.Release_Id = b.Release_Id" +
                " JOIN Applications a ON a.Application_Id = r.Application_Id" +
                " WHERE TRUE" + PurgeInFilters +
                " AND (NOT @PurgeIn_OnlyRejectedBuilds_Indicator OR b.BuildStatus_Code = 'R')" +
                " AND (@PurgeIn_Pipeline_Name IS NULL OR COALESCE(b.Pipeline_Name, r.Pipeline_Name) = @PurgeIn_Pipeline_Name))," +
                " p AS (SELECT Build_Id FROM c" + PurgeKept + ")," +
                " s AS (DELETE FROM ScheduledPromotions WHERE Build_Id IN (SELECT Build_Id FROM p))" +
                " DELETE FROM Builds WHERE Build_Id IN (SELECT Build_Id FROM p)",
                PurgeArgs(policy));

            /// <summary>
            /// Deletes the releases (with their builds, executions and scheduled promotions) that the policy does not keep; returns how many.
            /// </summary>
            public Task<int> RetentionPurge_PurgeReleasesAsync(RetentionPolicies_Extended policy) => this.ExecuteAsync(
                "WITH c AS (SELECT r.Release_Id, r.CreatedOn_Date AS d, ROW_NUMBER() OVER (ORDER BY r.CreatedOn_Date DESC, r.Release_Id DESC) AS n, NULL::bigint AS size" +
                " FROM Releases r" +
                " JOIN Applications a ON a.Application_Id = r.Application_Id" +
                " WHERE TRUE" + PurgeInFilters +
                " AND (@PurgeIn_Pipeline_Name IS NULL OR r.Pipeline_Name = @PurgeIn_Pipeline_Name))," +
                " p AS (SELECT Release_Id FROM c" + PurgeKept + ")," +
                " s AS (DELETE FROM ScheduledPromotions WHERE Build_Id IN (SELECT Build_Id FROM Builds WHERE Release_Id IN (SELECT Release_Id FROM p)))" +
                " DELETE FROM Releases WHERE Release_Id IN (SELECT Release_Id FROM p)",
                PurgeArgs(policy));

            /// <summary>
            /// The build artifacts not purged yet that match the policy's filters (as builds do), newest
            /// first; which of them the policy keeps depends on their files' sizes.
            /// </summary>
            public Task<List<BuildArtifacts_Extended>> RetentionPurge_GetArtifactsAsync(RetentionPolicies_Extended policy) => this.QueryAsync<BuildArtifacts_Extended>(
                ArtifactsSql +
                " WHERE NOT t.Purged_Indicator" + PurgeInFilters +
                " AND (NOT @PurgeIn_OnlyRejectedBuilds_Indicator OR b.BuildStatus_Code = 'R')" +
                " AND (@PurgeIn_Pipeline_Name IS NULL OR COALESCE(b.Pipeline_Name, r.Pipeline_Name) = @PurgeIn_Pipeline_Name)" +
                " ORDER BY t.CreatedOn_Date DESC, t.Artifact_Id DESC",
                PurgeArgs(policy));

            /// <summary>Marks the build's artifact of that name purged (its file is deleted apart).</summary>
            public Task RetentionPurge_MarkArtifactPurgedAsync(int buildId, string artifactName) => this.ExecuteAsync(
                "UPDATE BuildArtifacts SET Purged_Indicator = TRUE WHERE Build_Id = @buildId AND Artifact_Name = @artifactName", new { buildId, artifactName });
        }
    }
}
