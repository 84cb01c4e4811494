/*
 * Queries and records build artifacts, one row per build and artifact name. Every read shares
 * ArtifactsSql, which joins the build, its release, the owning application and the deployable,
 * then adds a filter and an order per method. The write upserts on the build-and-name pair, so
 * recording the same artifact again clears Purged_Indicator and restamps CreatedOn_Date, which
 * makes it sort as newest.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data
{
    partial class DB
    {
        /// <summary>
        /// The only artifact query with a static forwarder. A null count gives LIMIT NULL, which
        /// means no limit, and Artifact_Id breaks ties among artifacts created at the same moment.
        /// </summary>
        public static List<BuildArtifacts_Extended> Artifacts_GetArtifacts(int? applicationId, string releaseNumber, string buildNumber, int? deployableId, int? count) => Context.Default.Artifacts_GetArtifacts(applicationId, releaseNumber, buildNumber, deployableId, count);

        partial class Context
        {
            /// <summary>
            /// The application comes from the build's own Application_Id, or from its release when
            /// the build has none. The LEFT JOINs keep artifacts that have no release or
            /// deployable, with nulls in those columns.
            /// </summary>
            private const string ArtifactsSql =
                "SELECT t.Artifact_Id, t.Build_Id, b.Build_Number, b.Release_Id, r.Release_Number, COALESCE(r.Release_Name, r.Release_Number) AS Release_Name,"
                + " a.Application_Id, a.Application_Name, t.Artifact_Name, t.Deployable_Id, d.Deployable_Name, t.Execution_Id, t.Purged_Indicator, t.CreatedOn_Date AS Created_Date"
                + " FROM BuildArtifacts t JOIN Builds b ON b.Build_Id = t.Build_Id LEFT JOIN Releases r ON r.Release_Id = b.Release_Id"
                + " LEFT JOIN Applications a ON a.Application_Id = COALESCE(b.Application_Id, r.Application_Id) LEFT JOIN Deployables d ON d.Deployable_Id = t.Deployable_Id";

            /// <summary>Artifacts, newest first, filtered by each argument given.</summary>
            public List<BuildArtifacts_Extended> Artifacts_GetArtifacts(int? applicationId, string releaseNumber, string buildNumber, int? deployableId, int? count) => this.Query<BuildArtifacts_Extended>(
                ArtifactsSql
                + " WHERE (@applicationId::int IS NULL OR a.Application_Id = @applicationId) AND (@releaseNumber::text IS NULL OR r.Release_Number = @releaseNumber)"
                + " AND (@buildNumber::text IS NULL OR b.Build_Number = @buildNumber) AND (@deployableId::int IS NULL OR t.Deployable_Id = @deployableId)"
                + " ORDER BY t.CreatedOn_Date DESC, t.Artifact_Id DESC LIMIT @count",
                new { applicationId, releaseNumber, buildNumber, deployableId, count });

            /// <summary>The build's artifacts by name.</summary>
            public List<BuildArtifacts_Extended> Artifacts_GetBuildArtifacts(int buildId) => this.Query<BuildArtifacts_Extended>(
                ArtifactsSql + " WHERE t.Build_Id = @buildId ORDER BY t.Artifact_Name", new { buildId });

            /// <summary>
            /// Matches the artifact name exactly, case included, unlike the lower()-based name
            /// lookups elsewhere.
            /// </summary>
            public Task<BuildArtifacts_Extended> Artifacts_GetArtifactAsync(int buildId, string artifactName) => this.QueryFirstAsync<BuildArtifacts_Extended>(
                ArtifactsSql + " WHERE t.Build_Id = @buildId AND t.Artifact_Name = @artifactName", new { buildId, artifactName });

            /// <summary>Records the build's artifact (a new one, or the one of that name made again).</summary>
            public Task Artifacts_CreateOrUpdateArtifactAsync(int buildId, string artifactName, int? deployableId, int? executionId) => this.ExecuteAsync(
                "INSERT INTO BuildArtifacts (Build_Id, Artifact_Name, Deployable_Id, Execution_Id) VALUES (@buildId, @artifactName, @deployableId, @executionId)"
                + " ON CONFLICT (Build_Id, Artifact_Name) DO UPDATE SET Deployable_Id = EXCLUDED.Deployable_Id, Execution_Id = EXCLUDED.Execution_Id, Purged_Indicator = FALSE, CreatedOn_Date = now()",
                new { buildId, artifactName, deployableId, executionId });

            /// <summary>
            /// Deletes the row outright rather than setting Purged_Indicator; a pair that matches
            /// no row deletes nothing.
            /// </summary>
            public Task Artifacts_DeleteArtifactAsync(int buildId, string artifactName) => this.ExecuteAsync(
                "DELETE FROM BuildArtifacts WHERE Build_Id = @buildId AND Artifact_Name = @artifactName", new { buildId, artifactName });
        }
    }
}
