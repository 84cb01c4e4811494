/*
 * Reads and writes releases and the data attached to them: deployables, configuration file
 * versions, target dates and notes. Queries are built by concatenating SQL constants. These are
 * slim release columns over Releases joined to Applications, an extended form that adds lateral
 * subqueries for the latest build, promotion and execution, and shared deployable and note selects
 * that callers finish with their own WHERE. A release's place in the order is
 * COALESCE(Release_Sequence, Release_Id) everywhere, so rows without a sequence sort by id. Most
 * reads come in sync and async pairs over the same SQL, and writes stamp users from
 * CurrentUserName.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data
{
    partial class DB
    {
        /// <summary>
        /// Static forms forward to the default context with identical arguments; optional filters
        /// default to null, which the SQL treats as no filter.
        /// </summary>
        public static Releases_Extended Releases_GetReleaseById(int? releaseId) => Context.Default.Releases_GetReleaseById(releaseId);
        public static Task<Releases_Extended> Releases_GetReleaseByIdAsync(int? releaseId) => Context.Default.Releases_GetReleaseByIdAsync(releaseId);
        public static Releases_Slim Releases_GetReleaseSlimById(int? releaseId) => Context.Default.Releases_GetReleaseSlimById(releaseId);
        public static Task<Releases_Slim> Releases_GetReleaseSlimByIdAsync(int? releaseId) => Context.Default.Releases_GetReleaseSlimByIdAsync(releaseId);
        public static Releases_Slim Releases_GetReleaseSlim(int? applicationId, string releaseNumber) => Context.Default.Releases_GetReleaseSlim(applicationId, releaseNumber);
        public static Task<Releases_Slim> Releases_GetReleaseSlimAsync(int? applicationId, string releaseNumber) => Context.Default.Releases_GetReleaseSlimAsync(applicationId, releaseNumber);
        public static Outputs.Releases_GetReleaseOutput Releases_GetRelease(int? applicationId, string releaseNumber) => Context.Default.Releases_GetRelease(applicationId, releaseNumber);
        public static Task<Outputs.Releases_GetReleaseOutput> Releases_GetReleaseAsync(int? applicationId, string releaseNumber) => Context.Default.Releases_GetReleaseAsync(applicationId, releaseNumber);
        /// <summary>
        /// With every filter null and count null this returns all releases, since LIMIT NULL in
        /// PostgreSQL imposes no limit.
        /// </summary>
        public static List<Releases_Extended> Releases_GetReleases(int? applicationId, string releaseStatus = null, string pipelineName = null, string deployableName = null, int? count = null) => Context.Default.Releases_GetReleases(applicationId, releaseStatus, pipelineName, deployableName, count);
        public static Task<List<Releases_Extended>> Releases_GetReleasesAsync(int? applicationId, string releaseStatus = null, string pipelineName = null, string deployableName = null, int? count = null) => Context.Default.Releases_GetReleasesAsync(applicationId, releaseStatus, pipelineName, deployableName, count);
        public static List<Releases_Slim> Releases_GetReleasesSlim(int? applicationId, string releaseStatus_Active = null, int? rowCount = null, string releaseNumber = null, int? stageId = null) => Context.Default.Releases_GetReleasesSlim(applicationId, releaseStatus_Active, rowCount, releaseNumber, stageId);
        public static Task<List<Releases_Slim>> Releases_GetReleasesSlimAsync(int? applicationId, string releaseStatus_Active = null, int? rowCount = null, string releaseNumber = null, int? stageId = null) => Context.Default.Releases_GetReleasesSlimAsync(applicationId, releaseStatus_Active, rowCount, releaseNumber, stageId);
        /// <summary>
        /// With both ids null, this returns the deployables of every release.
        /// </summary>
        public static List<ReleaseDeployables_Extended> Releases_GetReleaseDeployables(int? applicationId = null, int? releaseId = null) => Context.Default.Releases_GetReleaseDeployables(applicationId, releaseId);
        public static Task<List<ReleaseDeployables_Extended>> Releases_GetReleaseDeployablesAsync(int? applicationId = null, int? releaseId = null) => Context.Default.Releases_GetReleaseDeployablesAsync(applicationId, releaseId);
        public static List<ReleaseTargetDates> Releases_GetReleaseTargetDates(int releaseId) => Context.Default.Releases_GetReleaseTargetDates(releaseId);
        public static void Releases_CreateOrUpdateReleaseTargetDate(int releaseId, string targetName, DateTime? startDate, DateTime? endDate, int? releaseTargetDateId) => Context.Default.Releases_CreateOrUpdateReleaseTargetDate(releaseId, targetName, startDate, endDate, releaseTargetDateId);
        public static void Releases_DeleteReleaseTargetDate(int releaseTargetDateId) => Context.Default.Releases_DeleteReleaseTargetDate(releaseTargetDateId);
        public static ReleaseNotes_Extended Releases_GetReleaseNote(int releaseId, int? sequenceNumber) => Context.Default.Releases_GetReleaseNote(releaseId, sequenceNumber);
        /// <summary>
        /// A null sequenceNumber adds a note; a number edits that note.
        /// </summary>
        public static void Releases_CreateOrUpdateReleaseNote(int releaseId, string notesText, int? buildId, int? sequenceNumber) => Context.Default.Releases_CreateOrUpdateReleaseNote(releaseId, notesText, buildId, sequenceNumber);
        public static void Releases_DeleteReleaseNote(int releaseId, int? sequenceNumber) => Context.Default.Releases_DeleteReleaseNote(releaseId, sequenceNumber);
        /// <summary>
        /// A new release gets a sequence one above the application's highest
        /// COALESCE(Release_Sequence, Release_Id): with releases at 3 and 8, the next is 9. An
        /// update leaves sequence, status and creator alone and overwrites name, pipeline, target
        /// date and template, nulls included.
        /// </summary>
        public static void Releases_CreateOrUpdateRelease(int ApplicationId, string ReleaseNumber, string PipelineName, DateTime? TargetDate = null, string ReleaseName = null, string ReleaseTemplateName = null) => Context.Default.Releases_CreateOrUpdateRelease(ApplicationId, ReleaseNumber, PipelineName, TargetDate, ReleaseName, ReleaseTemplateName);
        /// <summary>
        /// Only an active release is changed; the reason is stored with the cancelling user and the
        /// database time.
        /// </summary>
        public static void Releases_CancelRelease(int applicationId, string releaseNumber, string reason) => Context.Default.Releases_CancelRelease(applicationId, releaseNumber, reason);
        public static Task Releases_CancelReleaseAsync(int applicationId, string releaseNumber, string reason) => Context.Default.Releases_CancelReleaseAsync(applicationId, releaseNumber, reason);
        /// <summary>
        /// Reverses a cancel only when the release is cancelled, clearing the date, user and
        /// reason.
        /// </summary>
        public static Task Releases_UnCancelReleaseAsync(int applicationId, string releaseNumber) => Context.Default.Releases_UnCancelReleaseAsync(applicationId, releaseNumber);
        public static Task Releases_PurgeReleaseDataAsync(int applicationId, string releaseNumber) => Context.Default.Releases_PurgeReleaseDataAsync(applicationId, releaseNumber);
        /// <summary>
        /// Example with releases at 1 to 5: moving the one at 5 to 2 sets it to 2 and shifts 2, 3
        /// and 4 up to 3, 4 and 5. Moving 2 to 5 shifts 3, 4 and 5 down to 2, 3 and 4. Rows without
        /// a sequence count at their id and get one stored. With a null applicationId the SQL
        /// matches no release, so nothing moves.
        /// </summary>
        public static void Releases_ResequenceRelease(int? applicationId, string releaseNumber, int releaseSequence) => Context.Default.Releases_ResequenceRelease(applicationId, releaseNumber, releaseSequence);
        /// <summary>
        /// A null version removes the pinned row; any other value inserts or overwrites it.
        /// </summary>
        public static void Releases_SetConfigurationFileVersion(int applicationId, string releaseNumber, int configurationFileId, int? versionNumber) => Context.Default.Releases_SetConfigurationFileVersion(applicationId, releaseNumber, configurationFileId, versionNumber);

        partial class Outputs
        {
            /// <summary>
            /// Holds the five result sets of ReleaseGetSql, read in the order the statements run.
            /// </summary>
            public sealed class Releases_GetReleaseOutput
            {
                /// <summary>
                /// Holds zero or one row, because Application_Id and Release_Number are unique, as
                /// the upsert's conflict target requires.
                /// </summary>
                public List<Releases_Extended> Releases_Extended { get; set; }
                /// <summary>
                /// Deployables of the release, ordered by deployable name.
                /// </summary>
                public List<ReleaseDeployables_Extended> ReleaseDeployables_Extended { get; set; }
                /// <summary>
                /// Pinned versions ordered by file id; a file set to a null version has no row.
                /// </summary>
                public List<ReleaseConfigurationFiles> ReleaseConfigurationFiles { get; set; }
                /// <summary>
                /// Target dates ordered by start date, then by id.
                /// </summary>
                public List<ReleaseTargetDates> ReleaseTargetDates { get; set; }
                /// <summary>
                /// Notes in sequence order, each with the build number when it names a build.
                /// </summary>
                public List<ReleaseNotes_Extended> ReleaseNotes_Extended { get; set; }
            }
        }

        partial class Context
        {
            /// <summary>Releases_Slim columns of r (Releases) joined with a (Applications).</summary>
            private const string ReleaseSlimColumns =
                "r.Release_Id, r.Application_Id, a.Application_Name, r.Release_Number, COALESCE(r.Release_Name, r.Release_Number) AS Release_Name,"
                + " COALESCE(r.Release_Sequence, r.Release_Id) AS Release_Sequence, r.Pipeline_Name, r.ReleaseStatus_Code, " + ReleaseStatusName + " AS ReleaseStatus_Name,"
                + " r.ReleaseTemplate_Name, r.Target_Date, r.CreatedOn_Date, r.CreatedBy_User_Name, r.CancelledOn_Date, r.CancelledBy_User_Name, r.CancelledReason_Text";
            /// <summary>
            /// Translates the status code into a name; an unlisted code passes through unchanged.
            /// Status filters compare lower-cased values against this name, so "active" matches
            /// code A while "A" does not.
            /// </summary>
            private const string ReleaseStatusName = "(CASE r.ReleaseStatus_Code WHEN 'A' THEN 'Active' WHEN 'C' THEN 'Cancelled' WHEN 'D' THEN 'Deployed' ELSE r.ReleaseStatus_Code END)";
            /// <summary>
            /// Inner join, so a release whose application row is missing is left out of every slim
            /// and extended query.
            /// </summary>
            private const string ReleaseSlimFrom = " FROM Releases r JOIN Applications a ON a.Application_Id = r.Application_Id";

            /// <summary>
            /// Releases_Extended: the slim columns, the stage its builds reached (latest and furthest
            /// of its latest promoted build), its latest build, its latest promotion and the latest
            /// deployment execution of its builds.
            /// </summary>
            private const string ReleaseExtendedSql =
                "SELECT " + ReleaseSlimColumns + ", a.ApplicationGroup_Id,"
                + " lb.Build_Id AS Latest_Build_Id, lb.Build_Number AS Latest_Build_Number,"
                + " lp.Latest_PipelineStage_Name, lp.Furthest_PipelineStage_Name, lp.Promotion_Id AS Latest_Promotion_Id, lp.Promotion_Date AS Latest_Promoted_Date,"
                + " lp.PromotionStatus_Name AS Latest_PromotionStatus_Name, lp.PipelineStage_Name AS Latest_Promotion_PipelineStage_Name,"
                + " le.Execution_Id AS Latest_Execution_Id, le.ExecutionRunState_Code AS Latest_Execution_RunState_Code, le.ExecutionStatus_Code AS Latest_Execution_Status_Code,"
                + " le.Start_Date AS Latest_Execution_Start_Date, le.Environment_Id AS Latest_Execution_Environment_Id"
                + ReleaseSlimFrom
                + " LEFT JOIN LATERAL (SELECT b.Build_Id, b.Build_Number FROM Builds b WHERE b.Release_Id = r.Release_Id ORDER BY COALESCE(b.Build_Sequence, b.Build_Id) DESC LIMIT 1) lb ON TRUE"
                + " LEFT JOIN LATERAL (SELECT p.Promotion_Id, p.Promotion_Date, p.PromotionStatus_Name, p.PipelineStage_Name, b.Latest_PipelineStage_Name, b.Furthest_PipelineStage_Name"
                + "   FROM Promotions p JOIN Builds b ON b.Build_Id = p.Build_Id WHERE b.Release_Id = r.Release_Id ORDER BY p.Promotion_Date DESC, p.Promotion_Id DESC LIMIT 1) lp ON TRUE"
                + " LEFT JOIN LATERAL (SELECT e.Execution_Id, e.ExecutionRunState_Code, e.ExecutionStatus_Code, e.Start_Date, e.Environment_Id"
                + "   FROM Executions e WHERE e.Release_Id = r.Release_Id AND e.ExecutionMode_Code IN ('B', 'S') ORDER BY e.Start_Date DESC, e.Execution_Id DESC LIMIT 1) le ON TRUE";

            /// <summary>
            /// The left lateral joins keep a release that has no builds, promotions or executions,
            /// leaving those columns null. The build shown has the highest COALESCE(Build_Sequence,
            /// Build_Id). The promotion shown is the newest by date, then id, across all the
            /// release's builds, and its stage names come from that promotion's build. The
            /// execution is the newest by start, then id, among modes B and S.
            /// </summary>
            public Releases_Extended Releases_GetReleaseById(int? releaseId) => this.QueryFirst<Releases_Extended>(ReleaseExtendedSql + " WHERE r.Release_Id = @releaseId", new { releaseId });
            /// <summary>
            /// Same SQL and parameters as the synchronous form.
            /// </summary>
            public Task<Releases_Extended> Releases_GetReleaseByIdAsync(int? releaseId) => this.QueryFirstAsync<Releases_Extended>(ReleaseExtendedSql + " WHERE r.Release_Id = @releaseId", new { releaseId });

            /// <summary>
            /// The slim form skips the three lateral subqueries, so it costs one join.
            /// </summary>
            public Releases_Slim Releases_GetReleaseSlimById(int? releaseId) => this.QueryFirst<Releases_Slim>("SELECT " + ReleaseSlimColumns + ReleaseSlimFrom + " WHERE r.Release_Id = @releaseId", new { releaseId });
            public Task<Releases_Slim> Releases_GetReleaseSlimByIdAsync(int? releaseId) => this.QueryFirstAsync<Releases_Slim>("SELECT " + ReleaseSlimColumns + ReleaseSlimFrom + " WHERE r.Release_Id = @releaseId", new { releaseId });

            /// <summary>
            /// Release numbers are compared exactly, case included, unlike the lower-cased raft and
            /// pipeline names.
            /// </summary>
            private const string ReleaseByNumberSql = "SELECT " + ReleaseSlimColumns + ReleaseSlimFrom + " WHERE r.Application_Id = @applicationId AND r.Release_Number = @releaseNumber";
            public Releases_Slim Releases_GetReleaseSlim(int? applicationId, string releaseNumber) => this.QueryFirst<Releases_Slim>(ReleaseByNumberSql, new { applicationId, releaseNumber });
            public Task<Releases_Slim> Releases_GetReleaseSlimAsync(int? applicationId, string releaseNumber) => this.QueryFirstAsync<Releases_Slim>(ReleaseByNumberSql, new { applicationId, releaseNumber });

            /// <summary>
            /// The release (none in the lists when there is no such release) with its deployables,
            /// configuration file versions, target dates and notes.
            /// </summary>
            public Outputs.Releases_GetReleaseOutput Releases_GetRelease(int? applicationId, string releaseNumber) => this.QueryMultiple(
                ReleaseGetSql, new { applicationId, releaseNumber },
                g => new Outputs.Releases_GetReleaseOutput
                {
                    Releases_Extended = g.Read<Releases_Extended>().ToList(),
                    ReleaseDeployables_Extended = g.Read<ReleaseDeployables_Extended>().ToList(),
                    ReleaseConfigurationFiles = g.Read<ReleaseConfigurationFiles>().ToList(),
                    ReleaseTargetDates = g.Read<ReleaseTargetDates>().ToList(),
                    ReleaseNotes_Extended = g.Read<ReleaseNotes_Extended>().ToList()
                });
            /// <summary>
            /// Wraps the synchronous QueryMultiple call in Task.Run, so the reads run on a
            /// thread-pool thread rather than through async I/O.
            /// </summary>
            public Task<Outputs.Releases_GetReleaseOutput> Releases_GetReleaseAsync(int? applicationId, string releaseNumber) => Task.Run(() => this.Releases_GetRelease(applicationId, releaseNumber));

            /// <summary>
            /// Resolves the release id from application and number inside each later statement, so
            /// all five statements share one parameter set. With no such release it yields null,
            /// Release_Id = NULL matches nothing, and every list comes back empty.
            /// </summary>
            private const string ReleaseIdOfNumber = "(SELECT Release_Id FROM Releases WHERE Application_Id = @applicationId AND Release_Number = @releaseNumber)";
            /// <summary>
            /// Five statements separated by semicolons. The g.Read calls in Releases_GetRelease
            /// must keep the same order and types, or rows land in the wrong list.
            /// </summary>
            private const string ReleaseGetSql =
                ReleaseExtendedSql + " WHERE r.Application_Id = @applicationId AND r.Release_Number = @releaseNumber;"
                + DeployablesSql + " WHERE rd.Release_Id = " + ReleaseIdOfNumber + " ORDER BY d.Deployable_Name;"
                + "SELECT Release_Id, ConfigurationFile_Id, Version_Number FROM ReleaseConfigurationFiles WHERE Release_Id = " + ReleaseIdOfNumber + " ORDER BY ConfigurationFile_Id;"
                + "SELECT ReleaseTargetDate_Id, Release_Id, Target_Name, Start_Date, End_Date FROM ReleaseTargetDates WHERE Release_Id = " + ReleaseIdOfNumber + " ORDER BY Start_Date, ReleaseTargetDate_Id;"
                + ReleaseNotesSql + " WHERE n.Release_Id = " + ReleaseIdOfNumber + " ORDER BY n.ReleaseNote_Sequence";

            /// <summary>
            /// Releases, newest (highest sequence) first; each filter applies when given. A status is
            /// a name (Active, Cancelled, Deployed) in any case; a deployable is one the release includes.
            /// </summary>
            private const string ReleasesSql =
                ReleaseExtendedSql
                + " WHERE (@applicationId::int IS NULL OR r.Application_Id = @applicationId)"
                + " AND (@releaseStatus::text IS NULL OR LOWER(" + ReleaseStatusName + ") = LOWER(@releaseStatus))"
                + " AND (@pipelineName::text IS NULL OR r.Pipeline_Name = @pipelineName)"
                + " AND (@deployableName::text IS NULL OR EXISTS (SELECT 1 FROM ReleaseDeployables rd JOIN Deployables d ON d.Deployable_Id = rd.Deployable_Id WHERE rd.Release_Id = r.Release_Id AND d.Deployable_Name = @deployableName))"
                + " ORDER BY COALESCE(r.Release_Sequence, r.Release_Id) DESC, r.Release_Id DESC LIMIT @count";
            /// <summary>
            /// Ordering example: releases with sequences 3 and 1, plus one with no sequence and id
            /// 7, come back as 7, 3, 1, with ties broken by the higher id. A count of 2 keeps 7 and
            /// 3; null keeps all.
            /// </summary>
            public List<Releases_Extended> Releases_GetReleases(int? applicationId, string releaseStatus = null, string pipelineName = null, string deployableName = null, int? count = null) => this.Query<Releases_Extended>(ReleasesSql, new { applicationId, releaseStatus, pipelineName, deployableName, count });
            public Task<List<Releases_Extended>> Releases_GetReleasesAsync(int? applicationId, string releaseStatus = null, string pipelineName = null, string deployableName = null, int? count = null) => this.QueryAsync<Releases_Extended>(ReleasesSql, new { applicationId, releaseStatus, pipelineName, deployableName, count });

            /// <summary>
            /// Releases of the application (every application's when null), newest first, at most
            /// <paramref name="rowCount"/>; a status is a name (Active, Cancelled, Deployed) in any case;
            /// <paramref name="releaseNumber"/> picks a release by its number, or the releases made
            /// from the release template of that name. This schema has no stages with ids:
            /// <paramref name="stageId"/> filters nothing.
            /// </summary>
            private const string ReleasesSlimSql =
                "SELECT " + ReleaseSlimColumns + ReleaseSlimFrom
                + " WHERE (@applicationId::int IS NULL OR r.Application_Id = @applicationId)"
                + " AND (@releaseStatus_Active::text IS NULL OR LOWER(" + ReleaseStatusName + ") = LOWER(@releaseStatus_Active))"
                + " AND (@releaseNumber::text IS NULL OR r.Release_Number = @releaseNumber OR r.ReleaseTemplate_Name = @releaseNumber)"
                + " ORDER BY COALESCE(r.Release_Sequence, r.Release_Id) DESC, r.Release_Id DESC LIMIT @rowCount";
            /// <summary>
            /// Only four values are bound, and a null rowCount means no limit. A releaseNumber
            /// equal to a template name returns every release made from that template, along with
            /// any release that has that number.
            /// </summary>
            public List<Releases_Slim> Releases_GetReleasesSlim(int? applicationId, string releaseStatus_Active = null, int? rowCount = null, string releaseNumber = null, int? stageId = null) => this.Query<Releases_Slim>(ReleasesSlimSql, new { applicationId, releaseStatus_Active, rowCount, releaseNumber });
            public Task<List<Releases_Slim>> Releases_GetReleasesSlimAsync(int? applicationId, string releaseStatus_Active = null, int? rowCount = null, string releaseNumber = null, int? stageId = null) => this.QueryAsync<Releases_Slim>(ReleasesSlimSql, new { applicationId, releaseStatus_Active, rowCount, releaseNumber });

            /// <summary>
            /// The deployables of releases (of an application, of a release, or all), with the
            /// application and release a referenced deployable comes from.
            /// </summary>
            private const string DeployablesSql =
                "SELECT rd.Release_Id, r.Application_Id, r.Release_Number, COALESCE(r.Release_Name, r.Release_Number) AS Release_Name, rd.Deployable_Id, d.Deployable_Name, rd.InclusionType_Code,"
                + " CASE WHEN d.Application_Id <> r.Application_Id THEN d.Application_Id END AS Referenced_Application_Id,"
                + " CASE WHEN d.Application_Id <> r.Application_Id THEN da.Application_Name END AS Referenced_Application_Name,"
                + " rd.Referenced_Release_Number, COALESCE(rr.Release_Name, rd.Referenced_Release_Number) AS Referenced_Release_Name"
                + " FROM ReleaseDeployables rd JOIN Releases r ON r.Release_Id = rd.Release_Id JOIN Deployables d ON d.Deployable_Id = rd.Deployable_Id"
                + " JOIN Applications da ON da.Application_Id = d.Application_Id"
                + " LEFT JOIN Releases rr ON rr.Application_Id = d.Application_Id AND rr.Release_Number = rd.Referenced_Release_Number";
            /// <summary>
            /// Each filter is skipped when its parameter is null; rows come grouped by release id,
            /// then by deployable name.
            /// </summary>
            private const string ReleaseDeployablesSql = DeployablesSql
                + " WHERE (@applicationId::int IS NULL OR r.Application_Id = @applicationId) AND (@releaseId::int IS NULL OR rd.Release_Id = @releaseId)"
                + " ORDER BY r.Release_Id, d.Deployable_Name";
            /// <summary>
            /// A referenced deployable carries its own application and release; an included one has
            /// those columns null.
            /// </summary>
            public List<ReleaseDeployables_Extended> Releases_GetReleaseDeployables(int? applicationId = null, int? releaseId = null) => this.Query<ReleaseDeployables_Extended>(ReleaseDeployablesSql, new { applicationId, releaseId });
            public Task<List<ReleaseDeployables_Extended>> Releases_GetReleaseDeployablesAsync(int? applicationId = null, int? releaseId = null) => this.QueryAsync<ReleaseDeployables_Extended>(ReleaseDeployablesSql, new { applicationId, releaseId });

            /// <summary>
            /// Same columns and order as the target-date result set of Releases_GetRelease.
            /// </summary>
            public List<ReleaseTargetDates> Releases_GetReleaseTargetDates(int releaseId) => this.Query<ReleaseTargetDates>(
                "SELECT ReleaseTargetDate_Id, Release_Id, Target_Name, Start_Date, End_Date FROM ReleaseTargetDates WHERE Release_Id = @releaseId ORDER BY Start_Date, ReleaseTargetDate_Id",
                new { releaseId });

            /// <summary>Saves the target date (a new one when <paramref name="releaseTargetDateId"/> is null).</summary>
            public void Releases_CreateOrUpdateReleaseTargetDate(int releaseId, string targetName, DateTime? startDate, DateTime? endDate, int? releaseTargetDateId)
            {
                // An omitted endDate takes startDate, so a target saved with only a start has
                // equal start and end. Both dates go through AsUtcDate before binding.
                var args = new { releaseId, targetName, startDate = AsUtcDate(startDate), endDate = AsUtcDate(endDate ?? startDate), releaseTargetDateId };
                // A null id inserts. Otherwise the update also requires the target to belong to
                // releaseId, so an id from another release changes nothing.
                if (releaseTargetDateId == null)
                    this.Execute("INSERT INTO ReleaseTargetDates (Release_Id, Target_Name, Start_Date, End_Date) VALUES (@releaseId, @targetName, @startDate, @endDate)", args);
                else
                    this.Execute("UPDATE ReleaseTargetDates SET Target_Name = @targetName, Start_Date = @startDate, End_Date = @endDate WHERE ReleaseTargetDate_Id = @releaseTargetDateId AND Release_Id = @releaseId", args);
            }
            /// <summary>
            /// Deletes by target id alone, without checking the release.
            /// </summary>
            public void Releases_DeleteReleaseTargetDate(int releaseTargetDateId) => this.Execute("DELETE FROM ReleaseTargetDates WHERE ReleaseTargetDate_Id = @releaseTargetDateId", new { releaseTargetDateId });

            /// <summary>
            /// The left join to Builds keeps notes without a build, with Build_Number null; callers
            /// append WHERE and ORDER BY.
            /// </summary>
            private const string ReleaseNotesSql =
                "SELECT n.Release_Id, n.ReleaseNote_Sequence, n.Build_Id, b.Build_Number, n.Notes_Text, n.CreatedOn_Date, n.CreatedBy_User_Name, n.ModifiedOn_Date, n.ModifiedBy_User_Name FROM ReleaseNotes n LEFT JOIN Builds b ON b.Build_Id = n.Build_Id";
            /// <summary>
            /// A null sequenceNumber compares with = NULL and finds no note.
            /// </summary>
            public ReleaseNotes_Extended Releases_GetReleaseNote(int releaseId, int? sequenceNumber) => this.QueryFirst<ReleaseNotes_Extended>(ReleaseNotesSql + " WHERE n.Release_Id = @releaseId AND n.ReleaseNote_Sequence = @sequenceNumber", new { releaseId, sequenceNumber });
            /// <summary>
            /// Every note of the release, in sequence order.
            /// </summary>
            public List<ReleaseNotes_Extended> Releases_GetReleaseNotes(int releaseId) => this.Query<ReleaseNotes_Extended>(ReleaseNotesSql + " WHERE n.Release_Id = @releaseId ORDER BY n.ReleaseNote_Sequence", new { releaseId });

            /// <summary>Saves the note (numbered after the release's last note when <paramref name="sequenceNumber"/> is null).</summary>
            public void Releases_CreateOrUpdateReleaseNote(int releaseId, string notesText, int? buildId, int? sequenceNumber)
            {
                // INSERT ... SELECT with MAX yields one row even when the release has no notes:
                // notes 1, 2 and 3 give 4, and no notes gives 1. CreatedOn_Date is not set by this
                // statement.
                if (sequenceNumber == null)
                    this.Execute(
                        "INSERT INTO ReleaseNotes (Release_Id, ReleaseNote_Sequence, Build_Id, Notes_Text, CreatedBy_User_Name, ModifiedOn_Date, ModifiedBy_User_Name)"
                        + " SELECT @releaseId, COALESCE(MAX(ReleaseNote_Sequence), 0) + 1, @buildId, @notesText, @userName, now(), @userName FROM ReleaseNotes WHERE Release_Id = @releaseId",
                        new { releaseId, notesText, buildId, userName = CurrentUserName });
                else
                    this.Execute("UPDATE ReleaseNotes SET Notes_Text = @notesText, Build_Id = @buildId, ModifiedOn_Date = now(), ModifiedBy_User_Name = @userName WHERE Release_Id = @releaseId AND ReleaseNote_Sequence = @sequenceNumber", new { releaseId, notesText, buildId, sequenceNumber, userName = CurrentUserName });
            }
            /// <summary>
            /// As with the lookup, a null sequenceNumber deletes nothing.
            /// </summary>
            public void Releases_DeleteReleaseNote(int releaseId, int? sequenceNumber) => this.Execute("DELETE FROM ReleaseNotes WHERE Release_Id = @releaseId AND ReleaseNote_Sequence = @sequenceNumber", new { releaseId, sequenceNumber });

            /// <summary>
            /// Creates the release (active, sequenced after the application's last) or, when the
            /// application has one with that number, updates its pipeline, name, target date and
            /// template.
            /// </summary>
            public void Releases_CreateOrUpdateRelease(int ApplicationId, string ReleaseNumber, string PipelineName, DateTime? TargetDate = null, string ReleaseName = null, string ReleaseTemplateName = null) => this.Execute(
                "INSERT INTO Releases (Application_Id, Release_Number, Release_Name, Pipeline_Name, Target_Date, ReleaseTemplate_Name, Release_Sequence, CreatedBy_User_Name)"
                + " VALUES (@ApplicationId, @ReleaseNumber, @ReleaseName, @PipelineName, @TargetDate, @ReleaseTemplateName,"
                + " (SELECT COALESCE(MAX(COALESCE(Release_Sequence, Release_Id)), 0) + 1 FROM Releases WHERE Application_Id = @ApplicationId), @userName)"
                + " ON CONFLICT (Application_Id, Release_Number) DO UPDATE SET Release_Name = EXCLUDED.Release_Name, Pipeline_Name = EXCLUDED.Pipeline_Name,"
                + " Target_Date = EXCLUDED.Target_Date, ReleaseTemplate_Name = EXCLUDED.ReleaseTemplate_Name",
                new { ApplicationId, ReleaseNumber, PipelineName, TargetDate = AsUtcDate(TargetDate), ReleaseName, ReleaseTemplateName, userName = CurrentUserName });

            /// <summary>
            /// Only an active release (code A) is changed, so cancelling a release that is already
            /// cancelled or deployed has no effect; the time comes from the database's now().
            /// </summary>
            private const string CancelSql =
                "UPDATE Releases SET ReleaseStatus_Code = 'C', CancelledOn_Date = now(), CancelledBy_User_Name = @userName, CancelledReason_Text = @reason"
                + " WHERE Application_Id = @applicationId AND Release_Number = @releaseNumber AND ReleaseStatus_Code = 'A'";
            /// <summary>Cancels the active release with the reason.</summary>
            public void Releases_CancelRelease(int applicationId, string releaseNumber, string reason) => this.Execute(CancelSql, new { applicationId, releaseNumber, reason, userName = CurrentUserName });
            /// <summary>
            /// Shares CancelSql with the synchronous form and binds the current user the same way.
            /// </summary>
            public Task Releases_CancelReleaseAsync(int applicationId, string releaseNumber, string reason) => this.ExecuteAsync(CancelSql, new { applicationId, releaseNumber, reason, userName = CurrentUserName });

            /// <summary>Makes the cancelled release active again.</summary>
            public Task Releases_UnCancelReleaseAsync(int applicationId, string releaseNumber) => this.ExecuteAsync(
                "UPDATE Releases SET ReleaseStatus_Code = 'A', CancelledOn_Date = NULL, CancelledBy_User_Name = NULL, CancelledReason_Text = NULL"
                + " WHERE Application_Id = @applicationId AND Release_Number = @releaseNumber AND ReleaseStatus_Code = 'C'",
                new { applicationId, releaseNumber });

            /// <summary>Deletes the release with everything recorded for it (builds, executions, notes, ...).</summary>
            public Task Releases_PurgeReleaseDataAsync(int applicationId, string releaseNumber) => this.ExecuteAsync(
                "DELETE FROM Releases WHERE Application_Id = @applicationId AND Release_Number = @releaseNumber", new { applicationId, releaseNumber });

            /// <summary>
            /// Moves the release to <paramref name="releaseSequence"/>: the releases from there up to
            /// the release's old place move one place toward it.
            /// </summary>
            public void Releases_ResequenceRelease(int? applicationId, string releaseNumber, int releaseSequence) => this.Execute(
                "WITH cur AS (SELECT Release_Id, COALESCE(Release_Sequence, Release_Id) AS Seq FROM Releases WHERE Application_Id = @applicationId AND Release_Number = @releaseNumber)"
                + " UPDATE Releases r SET Release_Sequence = CASE WHEN r.Release_Id = cur.Release_Id THEN @releaseSequence"
                + "   WHEN @releaseSequence < cur.Seq THEN COALESCE(r.Release_Sequence, r.Release_Id) + 1 ELSE COALESCE(r.Release_Sequence, r.Release_Id) - 1 END"
                + " FROM cur WHERE r.Application_Id = @applicationId AND (r.Release_Id = cur.Release_Id"
                + "   OR COALESCE(r.Release_Sequence, r.Release_Id) BETWEEN LEAST(@releaseSequence, cur.Seq) AND GREATEST(@releaseSequence, cur.Seq))",
                new { applicationId, releaseNumber, releaseSequence });

            /// <summary>Sets the version of the file the release deploys; a null version means the latest.</summary>
            public void Releases_SetConfigurationFileVersion(int applicationId, string releaseNumber, int configurationFileId, int? versionNumber)
            {
                // Null removes the pinned row. Otherwise an INSERT ... SELECT resolves the release
                // by number, so an unknown release inserts nothing, and an existing pin for the
                // same file is overwritten.
                if (versionNumber == null)
                    this.Execute("DELETE FROM ReleaseConfigurationFiles WHERE ConfigurationFile_Id = @configurationFileId AND Release_Id = " + ReleaseIdOfNumber, new { applicationId, releaseNumber, configurationFileId });
                else
                    this.Execute(
                        "INSERT INTO ReleaseConfigurationFiles (Release_Id, ConfigurationFile_Id, Version_Number) SELECT Release_Id, @configurationFileId, @versionNumber FROM Releases WHERE Application_Id = @applicationId AND Release_Number = @releaseNumber"
                        + " ON CONFLICT (Release_Id, ConfigurationFile_Id) DO UPDATE SET Version_Number = EXCLUDED.Version_Number",
                        new { applicationId, releaseNumber, configurationFileId, versionNumber });
            }
            /// <summary>
            /// Same shape and order as the configuration-file result set of Releases_GetRelease.
            /// </summary>
            public List<ReleaseConfigurationFiles> Releases_GetReleaseConfigurationFiles(int releaseId) => this.Query<ReleaseConfigurationFiles>(
                "SELECT Release_Id, ConfigurationFile_Id, Version_Number FROM ReleaseConfigurationFiles WHERE Release_Id = @releaseId ORDER BY ConfigurationFile_Id", new { releaseId });

            /// <summary>
            /// Makes the release include exactly the deployables given (id, and for a deployable of
            /// another application, that application's release number).
            /// </summary>
            public void Releases_SetReleaseDeployables(int releaseId, IEnumerable<KeyValuePair<int, string>> deployables)
            {
                // Null becomes an empty list, and duplicates by deployable id keep their first
                // release number. Example: (4, "1.0"), (4, "2.0") becomes (4, "1.0").
                var list = (deployables ?? Enumerable.Empty<KeyValuePair<int, string>>()).GroupBy(d => d.Key).Select(g => g.First()).ToList();
                this.Execute(
                    "DELETE FROM ReleaseDeployables WHERE Release_Id = @releaseId;"
                    + "INSERT INTO ReleaseDeployables (Release_Id, Deployable_Id, InclusionType_Code, Referenced_Release_Number)"
                    + " SELECT @releaseId, d.Deployable_Id, CASE WHEN d.Application_Id = r.Application_Id THEN 'I' ELSE 'R' END, n.Number"
                    + " FROM unnest(@ids::int[], @numbers::text[]) AS n (Id, Number) JOIN Deployables d ON d.Deployable_Id = n.Id JOIN Releases r ON r.Release_Id = @releaseId",
                    new { releaseId, ids = list.Select(d => d.Key).ToArray(), numbers = list.Select(d => d.Value).ToArray() });
            }

            /// <summary>The signed-in user's name, or null for none (the service).</summary>
            private static string CurrentUserName
            {
                get
                {
                    var user = Privobex.Security.UserContext.Current;
                    // Gives null for no user, an anonymous user or one without UserInfo. Scheduled
                    // promotions, release creation, notes and cancels store this value, so their
                    // user columns can be null.
                    return user == null || user.IsAnonymous ? null : user.UserInfo?.Name;
                }
            }
        }
    }
}
