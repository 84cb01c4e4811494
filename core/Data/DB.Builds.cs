/*
 * Reads builds, their promotions and their deployment executions, and changes a build's status,
 * number, release and promotions, all through PostgreSQL statements run by Context. Static DB
 * methods forward to Context.Default. The SQL is assembled from shared constants, and the slim
 * build columns and FROM are reused, so Builds_Slim and Builds_Extended stay aligned; each
 * synchronous method has an async twin over the same constant. Optional filters use @p::type IS
 * NULL OR ..., and a null limit returns all rows. Builds_CreateBuild numbers a new build one past
 * the application's highest Build_Sequence, a build without one counting by its id: sequence 3
 * plus build 7 with no sequence gives 8.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data
{
    partial class DB
    {
        public static Task<PipelineStageTargetExecutions_Extended> Builds_GetPipelineStageTargetExecutionAsync(int executionId) => Context.Default.Builds_GetPipelineStageTargetExecutionAsync(executionId);
        public static PipelineStageTargetExecutions_Extended Builds_GetPipelineStageTargetExecution(int executionId) => Context.Default.Builds_GetPipelineStageTargetExecution(executionId);
        /// <summary>
        /// executionStatus is compared with ExecutionStatus_Code; the default null keeps every
        /// status.
        /// </summary>
        public static List<PipelineStageTargetExecutions_Extended> Builds_GetStageTargetExecutions(int? applicationId, string releaseNumber, string buildNumber, int? environmentId, string pipelineStageName, int? count, string executionStatus = null) => Context.Default.Builds_GetStageTargetExecutions(applicationId, releaseNumber, buildNumber, environmentId, pipelineStageName, count, executionStatus);
        public static Task<List<PipelineStageTargetExecutions_Extended>> Builds_GetStageTargetExecutionsAsync(int? applicationId, string releaseNumber, string buildNumber, int? environmentId, string pipelineStageName, int? count, string executionStatus = null) => Context.Default.Builds_GetStageTargetExecutionsAsync(applicationId, releaseNumber, buildNumber, environmentId, pipelineStageName, count, executionStatus);
        /// <summary>
        /// Pending (P) and running (X) target executions, newest start first, with no limit.
        /// </summary>
        public static Task<List<PipelineStageTargetExecutions_Extended>> Builds_GetExecutionsInProgressAsync() => Context.Default.Builds_GetExecutionsInProgressAsync();
        /// <summary>
        /// Only completed (C) runs, ordered by end date with undated ones last, then by id.
        /// </summary>
        public static Task<List<PipelineStageTargetExecutions_Extended>> Builds_GetRecentDeploymentsAsync(int count) => Context.Default.Builds_GetRecentDeploymentsAsync(count);
        public static Builds_Extended Builds_GetBuildById(int? buildId) => Context.Default.Builds_GetBuildById(buildId);
        public static Task<Builds_Extended> Builds_GetBuildByIdAsync(int? buildId) => Context.Default.Builds_GetBuildByIdAsync(buildId);
        /// <summary>
        /// A null applicationId matches no build, because it is compared with =.
        /// </summary>
        public static Builds_Extended Builds_GetBuild(int? applicationId, string releaseNumber, string buildNumber) => Context.Default.Builds_GetBuild(applicationId, releaseNumber, buildNumber);
        public static Builds_Slim Builds_GetBuildSlim(int? applicationId, string releaseNumber, string buildNumber) => Context.Default.Builds_GetBuildSlim(applicationId, releaseNumber, buildNumber);
        public static Task<Builds_Slim> Builds_GetBuildSlimAsync(int? applicationId, string releaseNumber, string buildNumber) => Context.Default.Builds_GetBuildSlimAsync(applicationId, releaseNumber, buildNumber);
        /// <summary>
        /// A null maxCount returns every matching build. The Extended shape adds each build's
        /// latest promotion and execution, which the Slim variants skip.
        /// </summary>
        public static List<Builds_Extended> Builds_GetBuilds(int? applicationId, string releaseNumber = null, string buildStatus = null, int? maxCount = null) => Context.Default.Builds_GetBuilds(applicationId, releaseNumber, buildStatus, maxCount);
        public static List<Builds_Slim> Builds_GetBuildsSlim(int? applicationId, string releaseNumber = null, string buildStatus = null, int? maxCount = null) => Context.Default.Builds_GetBuildsSlim(applicationId, releaseNumber, buildStatus, maxCount);
        public static Task<List<Builds_Slim>> Builds_GetBuildsSlimAsync(int? applicationId, string releaseNumber = null, string buildStatus = null, int? maxCount = null) => Context.Default.Builds_GetBuildsSlimAsync(applicationId, releaseNumber, buildStatus, maxCount);
        public static BuildPromotions_Extended Builds_GetPromotion(int promotionId) => Context.Default.Builds_GetPromotion(promotionId);
        public static Task<List<BuildPromotions_Extended>> Builds_GetPromotionsAsync(int? applicationId, string releaseNumber, string buildNumber) => Context.Default.Builds_GetPromotionsAsync(applicationId, releaseNumber, buildNumber);
        /// <summary>
        /// promotionStatusName is written as given, whatever the promotion's current status is.
        /// </summary>
        public static void Builds_CompletePromotion(int promotionId, string promotionStatusName, string overriddenReason) => Context.Default.Builds_CompletePromotion(promotionId, promotionStatusName, overriddenReason);
        /// <summary>
        /// Runs three statements in one command. A build with no release updates no release and
        /// records no event, because the event rows come from an inner join with Releases. When the
        /// build has a release, one BLDDEP occurrence gets two details, Release_Number and
        /// Build_Number.
        /// </summary>
        public static void Builds_DeployBuild(int buildId) => Context.Default.Builds_DeployBuild(buildId);
        /// <summary>
        /// Rejecting again overwrites the date, user and notes; null notes clear any earlier ones.
        /// </summary>
        public static void Builds_RejectBuild(int buildId, string rejectionNotes = null) => Context.Default.Builds_RejectBuild(buildId, rejectionNotes);
        public static Task Builds_RejectBuildAsync(int buildId, string rejectionNotes = null) => Context.Default.Builds_RejectBuildAsync(buildId, rejectionNotes);
        public static void Builds_PurgeBuildData(int buildId) => Context.Default.Builds_PurgeBuildData(buildId);
        /// <summary>
        /// A releaseId of an existing release also moves the build to that release's application. A
        /// null releaseId, or one naming no release, leaves Application_Id as it was while setting
        /// Release_Id to that value.
        /// </summary>
        public static Task Builds_UpdateBuildAsync(int buildId, string buildNumber, int? releaseId, string pipelineName) => Context.Default.Builds_UpdateBuildAsync(buildId, buildNumber, releaseId, pipelineName);

        partial class Context
        {
            /// <summary>
            /// The inner joins keep only executions that have a PipelineStageTargetExecutions row,
            /// and Executions supplies CreatedOn_Date. The target's
            /// PipelineStageDeploymentExecution_Id leads to the parent stage deployment and from
            /// there to its promotion. Those joins are left joins, so a target run without them
            /// still comes back, with null promotion columns. The pipeline is the build's, else the
            /// release's.
            /// </summary>
            private const string StageTargetExecutionSql =
                "SELECT x.*, d.PipelineStageDeploymentExecution_Id, COALESCE(b.Pipeline_Name, r.Pipeline_Name) AS Pipeline_Name, d.PipelineStage_Name, d.Plan_Name, d.PipelineStageTarget_Index, sd.Promotion_Id,"
                + " e.CreatedOn_Date, pr.PromotionStatus_Name, pr.Promotion_Date AS Promoted_Date"
                + " FROM Executions_Extended x JOIN PipelineStageTargetExecutions d ON d.Execution_Id = x.Execution_Id"
                + " JOIN Executions e ON e.Execution_Id = x.Execution_Id"
                + " LEFT JOIN PipelineStageDeploymentExecutions sd ON sd.Execution_Id = d.PipelineStageDeploymentExecution_Id"
                + " LEFT JOIN Promotions pr ON pr.Promotion_Id = sd.Promotion_Id"
                + " LEFT JOIN Builds b ON b.Build_Id = x.Build_Id LEFT JOIN Releases r ON r.Release_Id = x.Release_Id";

            /// <summary>
            /// No row matches when the execution isn't a stage target execution, because of the
            /// inner join.
            /// </summary>
            public Task<PipelineStageTargetExecutions_Extended> Builds_GetPipelineStageTargetExecutionAsync(int executionId) => this.QueryFirstAsync<PipelineStageTargetExecutions_Extended>(
                StageTargetExecutionSql + " WHERE x.Execution_Id = @executionId", new { executionId });
            /// <summary>
            /// Synchronous twin appending the same WHERE, so change the two together.
            /// </summary>
            public PipelineStageTargetExecutions_Extended Builds_GetPipelineStageTargetExecution(int executionId) => this.QueryFirst<PipelineStageTargetExecutions_Extended>(
                StageTargetExecutionSql + " WHERE x.Execution_Id = @executionId", new { executionId });

            /// <summary>
            /// Deployments (stage target executions), newest first, filtered by each argument given;
            /// <paramref name="executionStatus"/> is a status code (S, W, E).
            /// </summary>
            private const string StageTargetExecutionsSql = StageTargetExecutionSql
                + " WHERE (@applicationId::int IS NULL OR x.Application_Id = @applicationId)"
                + " AND (@releaseNumber::text IS NULL OR x.Release_Number = @releaseNumber)"
                + " AND (@buildNumber::text IS NULL OR x.Build_Number = @buildNumber)"
                + " AND (@environmentId::int IS NULL OR x.Environment_Id = @environmentId)"
                + " AND (@pipelineStageName::text IS NULL OR d.PipelineStage_Name = @pipelineStageName)"
                + " AND (@executionStatus::text IS NULL OR x.ExecutionStatus_Code = @executionStatus)"
                + " ORDER BY x.Start_Date DESC, x.Execution_Id DESC LIMIT @count";
            /// <summary>
            /// Example: applicationId 5 with every other argument null lists all of application 5's
            /// deployments, newest start first. Execution_Id breaks ties, so runs started together
            /// keep a fixed order, and a null count applies no limit.
            /// </summary>
            public List<PipelineStageTargetExecutions_Extended> Builds_GetStageTargetExecutions(int? applicationId, string releaseNumber, string buildNumber, int? environmentId, string pipelineStageName, int? count, string executionStatus = null) => this.Query<PipelineStageTargetExecutions_Extended>(
                StageTargetExecutionsSql, new { applicationId, releaseNumber, buildNumber, environmentId, pipelineStageName, count, executionStatus });
            /// <summary>
            /// Shares StageTargetExecutionsSql with the synchronous method, so the filters of both
            /// stay the same.
            /// </summary>
            public Task<List<PipelineStageTargetExecutions_Extended>> Builds_GetStageTargetExecutionsAsync(int? applicationId, string releaseNumber, string buildNumber, int? environmentId, string pipelineStageName, int? count, string executionStatus = null) => this.QueryAsync<PipelineStageTargetExecutions_Extended>(
                StageTargetExecutionsSql, new { applicationId, releaseNumber, buildNumber, environmentId, pipelineStageName, count, executionStatus });

            /// <summary>The build's deployments to stage targets, newest first.</summary>
            public List<PipelineStageTargetExecutions_Extended> Builds_GetTargetExecutions(int buildId) => this.Query<PipelineStageTargetExecutions_Extended>(
                StageTargetExecutionSql + " WHERE x.Build_Id = @buildId ORDER BY x.Start_Date DESC, x.Execution_Id DESC", new { buildId });

            /// <summary>The build's pipeline stage deployments (each carrying out a promotion), newest first.</summary>
            public List<PipelineStageDeploymentExecutions_Extended> Builds_GetStageExecutions(int buildId) => this.Query<PipelineStageDeploymentExecutions_Extended>(
                "SELECT x.*, COALESCE(b.Pipeline_Name, r.Pipeline_Name) AS Pipeline_Name, s.PipelineStage_Name, s.Promotion_Id FROM Executions_Extended x JOIN PipelineStageDeploymentExecutions s ON s.Execution_Id = x.Execution_Id"
                + " LEFT JOIN Builds b ON b.Build_Id = x.Build_Id LEFT JOIN Releases r ON r.Release_Id = x.Release_Id"
                + " WHERE x.Build_Id = @buildId ORDER BY x.Start_Date DESC, x.Execution_Id DESC", new { buildId });

            /// <summary>Deployments pending or running.</summary>
            public Task<List<PipelineStageTargetExecutions_Extended>> Builds_GetExecutionsInProgressAsync() => this.QueryAsync<PipelineStageTargetExecutions_Extended>(
                StageTargetExecutionSql + " WHERE x.ExecutionRunState_Code IN ('P', 'X') ORDER BY x.Start_Date DESC");
            /// <summary>The last <paramref name="count"/> completed deployments.</summary>
            public Task<List<PipelineStageTargetExecutions_Extended>> Builds_GetRecentDeploymentsAsync(int count) => this.QueryAsync<PipelineStageTargetExecutions_Extended>(
                StageTargetExecutionSql + " WHERE x.ExecutionRunState_Code = 'C' ORDER BY x.End_Date DESC NULLS LAST, x.Execution_Id DESC LIMIT @count", new { count });

            /// <summary>
            /// Builds_Extended: the slim columns with the build's latest promotion and its latest
            /// deployment execution.
            /// </summary>
            private const string BuildExtendedSql =
                "SELECT " + BuildSlimColumns + ", a.ApplicationGroup_Id,"
                + " lp.Promotion_Id AS Latest_Promotion_Id, lp.Promotion_Date AS Latest_Promotion_Date, lp.PromotionStatus_Name AS Latest_PromotionStatus_Name, lp.PromotionStatus_Name AS Latest_Promotion_Status,"
                + " le.Execution_Id AS Latest_Execution_Id, le.ExecutionRunState_Code AS Latest_Execution_RunState_Code, le.ExecutionStatus_Code AS Latest_Execution_Status_Code"
                + BuildSlimFrom
                + " LEFT JOIN LATERAL (SELECT p.Promotion_Id, p.Promotion_Date, p.PromotionStatus_Name FROM Promotions p WHERE p.Build_Id = b.Build_Id ORDER BY p.Promotion_Date DESC, p.Promotion_Id DESC LIMIT 1) lp ON TRUE"
                + " LEFT JOIN LATERAL (SELECT e.Execution_Id, e.ExecutionRunState_Code, e.ExecutionStatus_Code FROM Executions e WHERE e.Build_Id = b.Build_Id AND e.ExecutionMode_Code IN ('B', 'S')"
                + "   ORDER BY e.Start_Date DESC, e.Execution_Id DESC LIMIT 1) le ON TRUE";

            /// <summary>
            /// BuildExtendedSql picks, per build, the promotion with the latest Promotion_Date (the
            /// higher id on ties) and the latest execution of mode B or S. The lateral joins are
            /// LEFT ... ON TRUE, so a build with neither still appears, with nulls.
            /// Latest_PromotionStatus_Name and Latest_Promotion_Status carry the same value.
            /// </summary>
            public Builds_Extended Builds_GetBuildById(int? buildId) => this.QueryFirst<Builds_Extended>(BuildExtendedSql + " WHERE b.Build_Id = @buildId", new { buildId });
            public Task<Builds_Extended> Builds_GetBuildByIdAsync(int? buildId) => this.QueryFirstAsync<Builds_Extended>(BuildExtendedSql + " WHERE b.Build_Id = @buildId", new { buildId });

            /// <summary>A build by application, release number (null: a build with no release) and number.</summary>
            private const string BuildByNumberWhere =
                " WHERE a.Application_Id = @applicationId AND b.Build_Number = @buildNumber"
                + " AND ((@releaseNumber::text IS NULL AND b.Release_Id IS NULL) OR r.Release_Number = @releaseNumber)";
            /// <summary>
            /// With a null releaseNumber only a build without a release matches; with one, only a
            /// build whose own release has that number. Example: build 1.0 in release 2.0 is found
            /// with ('2.0', '1.0') but not with (null, '1.0'). applicationId is matched against the
            /// application from BuildSlimFrom, which is the build's own or its release's.
            /// </summary>
            public Builds_Extended Builds_GetBuild(int? applicationId, string releaseNumber, string buildNumber) => this.QueryFirst<Builds_Extended>(BuildExtendedSql + BuildByNumberWhere, new { applicationId, releaseNumber, buildNumber });
            /// <summary>
            /// The same lookup in the slim shape, without the lateral joins.
            /// </summary>
            public Builds_Slim Builds_GetBuildSlim(int? applicationId, string releaseNumber, string buildNumber) => this.QueryFirst<Builds_Slim>("SELECT " + BuildSlimColumns + BuildSlimFrom + BuildByNumberWhere, new { applicationId, releaseNumber, buildNumber });
            public Task<Builds_Slim> Builds_GetBuildSlimAsync(int? applicationId, string releaseNumber, string buildNumber) => this.QueryFirstAsync<Builds_Slim>("SELECT " + BuildSlimColumns + BuildSlimFrom + BuildByNumberWhere, new { applicationId, releaseNumber, buildNumber });

            /// <summary>Builds, newest first, filtered by each argument given; a status is a name (Active, Rejected, Deployed).</summary>
            private const string BuildsWhere =
                " WHERE (@applicationId::int IS NULL OR a.Application_Id = @applicationId)"
                + " AND (@releaseNumber::text IS NULL OR r.Release_Number = @releaseNumber)"
                + " AND (@buildStatus::text IS NULL OR (CASE b.BuildStatus_Code WHEN 'A' THEN 'Active' WHEN 'R' THEN 'Rejected' WHEN 'D' THEN 'Deployed' ELSE b.BuildStatus_Code END) = @buildStatus)"
                + " ORDER BY b.CreatedOn_Date DESC, b.Build_Id DESC LIMIT @maxCount";
            /// <summary>
            /// buildStatus is compared after the same CASE that names statuses in the columns, so a
            /// code outside A, R and D matches only by its raw code. Results are newest first, with
            /// build id breaking ties, and a null maxCount returns all.
            /// </summary>
            public List<Builds_Extended> Builds_GetBuilds(int? applicationId, string releaseNumber = null, string buildStatus = null, int? maxCount = null) => this.Query<Builds_Extended>(
                BuildExtendedSql + BuildsWhere, new { applicationId, releaseNumber, buildStatus, maxCount });
            /// <summary>
            /// Slim twin of Builds_GetBuilds, using the same WHERE and ORDER BY.
            /// </summary>
            public List<Builds_Slim> Builds_GetBuildsSlim(int? applicationId, string releaseNumber = null, string buildStatus = null, int? maxCount = null) => this.Query<Builds_Slim>(
                "SELECT " + BuildSlimColumns + BuildSlimFrom + BuildsWhere, new { applicationId, releaseNumber, buildStatus, maxCount });
            public Task<List<Builds_Slim>> Builds_GetBuildsSlimAsync(int? applicationId, string releaseNumber = null, string buildStatus = null, int? maxCount = null) => this.QueryAsync<Builds_Slim>(
                "SELECT " + BuildSlimColumns + BuildSlimFrom + BuildsWhere, new { applicationId, releaseNumber, buildStatus, maxCount });

            /// <summary>
            /// Promotions joined to their build, release and application, with the application
            /// taken from the build or its release as in BuildSlimFrom. Several columns are renamed
            /// (Promoted_Date, PromotedBy_Name) to fit BuildPromotions_Extended.
            /// </summary>
            private const string PromotionSql =
                "SELECT p.Promotion_Id, p.Build_Id, b.Build_Number, CASE b.BuildStatus_Code WHEN 'A' THEN 'Active' WHEN 'R' THEN 'Rejected' WHEN 'D' THEN 'Deployed' ELSE b.BuildStatus_Code END AS BuildStatus_Name,"
                + " b.Release_Id, r.Release_Number, COALESCE(r.Release_Name, r.Release_Number) AS Release_Name, a.Application_Id, a.Application_Name, COALESCE(b.Pipeline_Name, r.Pipeline_Name) AS Pipeline_Name,"
                + " p.PipelineStage_Name, p.Promotion_Date AS Promoted_Date, p.PromotedBy_User_Name AS PromotedBy_Name, p.Comments_Text, p.Forced_Indicator, p.PromotionStatus_Name,"
                + " p.StatusOverridden_Date, p.StatusOverriddenBy_User_Name, p.StatusOverriddenReason_Text"
                + " FROM Promotions p JOIN Builds b ON b.Build_Id = p.Build_Id" + " LEFT JOIN Releases r ON r.Release_Id = b.Release_Id LEFT JOIN Applications a ON a.Application_Id = COALESCE(b.Application_Id, r.Application_Id)";
            public BuildPromotions_Extended Builds_GetPromotion(int promotionId) => this.QueryFirst<BuildPromotions_Extended>(PromotionSql + " WHERE p.Promotion_Id = @promotionId", new { promotionId });
            /// <summary>The build's promotions, oldest first.</summary>
            public List<BuildPromotions_Extended> Builds_GetBuildPromotions(int buildId) => this.Query<BuildPromotions_Extended>(PromotionSql + " WHERE p.Build_Id = @buildId ORDER BY p.Promotion_Date, p.Promotion_Id", new { buildId });
            /// <summary>
            /// applicationId and buildNumber are compared with =, so nulls match nothing, while a
            /// null releaseNumber means a build with no release, as in BuildByNumberWhere. Results
            /// are oldest first, by date and then id.
            /// </summary>
            public Task<List<BuildPromotions_Extended>> Builds_GetPromotionsAsync(int? applicationId, string releaseNumber, string buildNumber) => this.QueryAsync<BuildPromotions_Extended>(
                PromotionSql + " WHERE a.Application_Id = @applicationId AND b.Build_Number = @buildNumber AND ((@releaseNumber::text IS NULL AND b.Release_Id IS NULL) OR r.Release_Number = @releaseNumber)"
                + " ORDER BY p.Promotion_Date, p.Promotion_Id",
                new { applicationId, releaseNumber, buildNumber });

            /// <summary>Overrides the promotion's status, noting who did it and why.</summary>
            public void Builds_CompletePromotion(int promotionId, string promotionStatusName, string overriddenReason) => this.Execute(
                "UPDATE Promotions SET PromotionStatus_Name = @promotionStatusName, StatusOverridden_Date = now(), StatusOverriddenBy_User_Name = @userName, StatusOverriddenReason_Text = @overriddenReason WHERE Promotion_Id = @promotionId",
                new { promotionId, promotionStatusName, overriddenReason, userName = CurrentUserName });

            /// <summary>Marks the build deployed, and its release with it; records the event BLDDEP with the release and build.</summary>
            public void Builds_DeployBuild(int buildId) => this.Execute(
                "UPDATE Builds SET BuildStatus_Code = 'D', Deployed_Date = now() WHERE Build_Id = @buildId;"
                + "UPDATE Releases SET ReleaseStatus_Code = 'D' WHERE Release_Id = (SELECT Release_Id FROM Builds WHERE Build_Id = @buildId);"
                + " WITH o AS (INSERT INTO EventOccurences (Event_Code, User_Name, Application_Id) SELECT 'BLDDEP', @userName, r.Application_Id FROM Builds b JOIN Releases r ON r.Release_Id = b.Release_Id WHERE b.Build_Id = @buildId RETURNING EventOccurence_Id)"
                + " INSERT INTO EventOccurenceDetails (EventOccurence_Id, Detail_Name, Detail_Value)"
                + " SELECT o.EventOccurence_Id, d.name, d.value FROM o, Builds b JOIN Releases r ON r.Release_Id = b.Release_Id,"
                + "  LATERAL (VALUES ('Release_Number', r.Release_Number), ('Build_Number', b.Build_Number)) d(name, value) WHERE b.Build_Id = @buildId",
                new { buildId, userName = CurrentUserName });

            /// <summary>
            /// Stamps now() and the CurrentUserName value. There is no status check, so any build,
            /// whether deployed or already rejected, is set to R.
            /// </summary>
            private const string RejectSql =
                "UPDATE Builds SET BuildStatus_Code = 'R', Rejected_Date = now(), RejectedBy_User_Name = @userName, Rejection_Notes = @rejectionNotes WHERE Build_Id = @buildId";
            /// <summary>Rejects the build, which then can't be promoted further.</summary>
            public void Builds_RejectBuild(int buildId, string rejectionNotes = null) => this.Execute(RejectSql, new { buildId, rejectionNotes, userName = CurrentUserName });
            /// <summary>
            /// Async twin sharing RejectSql.
            /// </summary>
            public Task Builds_RejectBuildAsync(int buildId, string rejectionNotes = null) => this.ExecuteAsync(RejectSql, new { buildId, rejectionNotes, userName = CurrentUserName });

            /// <summary>Deletes the build with everything recorded for it (promotions, executions, artifacts, ...).</summary>
            public void Builds_PurgeBuildData(int buildId) => this.Execute("DELETE FROM Builds WHERE Build_Id = @buildId", new { buildId });

            /// <summary>
            /// Renumbers the build and moves it to the release (its application's) or, with none, to
            /// no release with its own pipeline.
            /// </summary>
            public Task Builds_UpdateBuildAsync(int buildId, string buildNumber, int? releaseId, string pipelineName) => this.ExecuteAsync(
                "UPDATE Builds SET Build_Number = @buildNumber, Release_Id = @releaseId, Pipeline_Name = @pipelineName,"
                + " Application_Id = COALESCE((SELECT Application_Id FROM Releases WHERE Release_Id = @releaseId), Application_Id) WHERE Build_Id = @buildId",
                new { buildId, buildNumber, releaseId, pipelineName });

            /// <summary>Creates an active build of the application (in the release, if any) and returns its id.</summary>
            public int Builds_CreateBuild(int applicationId, int? releaseId, string buildNumber, string pipelineName) => this.Scalar<int>(
                "INSERT INTO Builds (Application_Id, Release_Id, Build_Number, Pipeline_Name, Build_Sequence, CreatedBy_User_Name)"
                + " VALUES (@applicationId, @releaseId, @buildNumber, @pipelineName, (SELECT COALESCE(MAX(COALESCE(Build_Sequence, Build_Id)), 0) + 1 FROM Builds WHERE Application_Id = @applicationId), @userName)"
                + " RETURNING Build_Id",
                new { applicationId, releaseId, buildNumber, pipelineName, userName = CurrentUserName });
        }
    }
}
