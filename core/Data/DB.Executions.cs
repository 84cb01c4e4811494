/*
 * Reads and writes executions and their logs in a PostgreSQL database, and each static DB method
 * passes its arguments unchanged to the same-named method on Context.Default. An Executions row
 * carries a mode code and a run state. Each mode keeps its details in its own table keyed by
 * Execution_Id, and every create method writes both rows in one statement through a data-modifying
 * CTE. Run state is P on creation, becomes X in Executions_BeginExecutionAsync, and becomes C in
 * Executions_CompleteExecutionAsync, or on cancel for rows still pending. Log scopes, log entries
 * and manual actions are numbered per execution as MAX + 1, starting at 1. Dates written by the
 * log methods are first made UTC by AsUtcDate.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data
{
    partial class DB
    {
        public static Executions_Extended Executions_GetExecution(int executionId) => Context.Default.Executions_GetExecution(executionId);
        public static Task<Executions_Extended> Executions_GetExecutionAsync(int? executionId) => Context.Default.Executions_GetExecutionAsync(executionId);
        /// <summary>
        /// With every argument null this returns the 25 newest executions of any state: COALESCE
        /// supplies 25 for a null count, and each null code skips its test. Count 5 with
        /// runStateCode X gives the five highest Execution_Id values among executions in run state
        /// X. Giving both codes combines them with AND.
        /// </summary>
        public static List<Executions_Extended> Executions_GetExecutions(int? count = null, string runStateCode = null, string statusCode = null) => Context.Default.Executions_GetExecutions(count, runStateCode, statusCode);
        public static ManualExecutions_Extended Executions_GetManualExecution(int executionId) => Context.Default.Executions_GetManualExecution(executionId);
        /// <summary>
        /// Adds the trigger's plan, repository monitor, webhook and release number filter to the
        /// execution columns. The monitor and webhook names are also what
        /// Executions_GetExecutionAndRelated reports for trigger runs.
        /// </summary>
        public static Task<BuildTriggerExecutions_Extended> Executions_GetBuildTriggerExecutionAsync(int executionId) => Context.Default.Executions_GetBuildTriggerExecutionAsync(executionId);
        /// <summary>
        /// PlanText_Bytes comes back as Executions_CreateEventListenerExecutionAsync stored it,
        /// along with the listener and occurrence ids.
        /// </summary>
        public static Task<EventListenerExecutions_Extended> Executions_GetEventListenerExecutionAsync(int executionId) => Context.Default.Executions_GetEventListenerExecutionAsync(executionId);
        public static PipelineStageDeploymentExecutions_Extended Executions_GetPipelineStageDeploymentExecution(int executionId) => Context.Default.Executions_GetPipelineStageDeploymentExecution(executionId);
        public static Task<PipelineStageDeploymentExecutions_Extended> Executions_GetPipelineStageDeploymentExecutionAsync(int executionId) => Context.Default.Executions_GetPipelineStageDeploymentExecutionAsync(executionId);
        public static List<ScopedExecutionLogs> Executions_GetExecutionLogScopes(int executionId) => Context.Default.Executions_GetExecutionLogScopes(executionId);
        public static List<ScopedExecutionLogEntries> Executions_GetLogEntries(int executionId, int? scopeSequence = null, bool viewDebugLogs = true, int? level = null) => Context.Default.Executions_GetLogEntries(executionId, scopeSequence, viewDebugLogs, level);
        /// <summary>
        /// Takes no level. The Context form passes a null level, so only the scope and debug
        /// filters apply.
        /// </summary>
        public static Task<List<ScopedExecutionLogEntries>> Executions_GetLogEntriesAsync(int executionId, int? scopeSequence = null, bool viewDebugLogs = true) => Context.Default.Executions_GetLogEntriesAsync(executionId, scopeSequence, viewDebugLogs);
        /// <summary>
        /// The new row's application, release and build are resolved in order. A given executionId
        /// wins over the occurrence's Execution_Id detail. Example: with executionId null and an
        /// occurrence whose Execution_Id detail is 40, they are copied from execution 40. Without
        /// such a detail, the application is the occurrence's. The release is that application's
        /// release whose Release_Number equals the Release_Number detail, and the build is that
        /// release's build matching the Build_Number detail. A detail that matches nothing leaves
        /// that column null, since every join is LEFT.
        /// </summary>
        public static Task<int> Executions_CreateEventListenerExecutionAsync(int? eventListenerId, int? eventOccurenceId, byte[] planTextBytes, int? executionId = null) => Context.Default.Executions_CreateEventListenerExecutionAsync(eventListenerId, eventOccurenceId, planTextBytes, executionId);
        /// <summary>
        /// A second call for the same execution finds run state X, changes no row and returns
        /// false, so only one caller gets to start it.
        /// </summary>
        public static Task<bool> Executions_BeginExecutionAsync(int executionId) => Context.Default.Executions_BeginExecutionAsync(executionId);
        /// <summary>
        /// The statements run in the order written. The DEPCMP occurrence is inserted only for mode
        /// S; for other modes the CTE is empty and no details follow. A detail whose value is null
        /// is skipped, so a deployment without a build records no Build_Number.
        /// Executions_CreateEventListenerExecutionAsync reads the Execution_Id detail written here
        /// to copy the deployment's application, release and build. The Promotions update changes
        /// nothing when the execution has no stage deployment row.
        /// </summary>
        public static Task Executions_CompleteExecutionAsync(int executionId, string statusCode) => Context.Default.Executions_CompleteExecutionAsync(executionId, statusCode);
        /// <summary>
        /// Only completed executions of modes R, T and M count, and the newest keepCount of them by
        /// Execution_Id stay. Example: 130 such executions with keepCount 100 lose the 30 lowest
        /// ids; keepCount 0 deletes all of them. Executions of other modes and unfinished runs are
        /// never touched.
        /// </summary>
        public static Task Executions_PurgeSystemExecutionsAsync(int keepCount) => Context.Default.Executions_PurgeSystemExecutionsAsync(keepCount);

        /// <summary>
        /// Stores context as ExecutionType_Name and pipelineXml as ManualExecution_Configuration,
        /// the two columns Executions_GetManualExecution reads back. The new execution is pending
        /// and is created by the current user.
        /// </summary>
        public static int? Executions_CreateManualExecution(string context, string pipelineXml, bool? highAvailabilityActive, int? batchOperationId = null) => Context.Default.Executions_CreateManualExecution(context, pipelineXml, highAvailabilityActive, batchOperationId);
        /// <summary>
        /// Sends the same CreateManualSql, with ManualExecutionName and ManualExecutionData in
        /// those two columns.
        /// </summary>
        public static Task<int?> Executions_CreateManualExecutionAsync(string ManualExecutionName, string ManualExecutionData, bool? AlwaysCreatePendingExecution, int? BatchOperation_Id = null) => Context.Default.Executions_CreateManualExecutionAsync(ManualExecutionName, ManualExecutionData, AlwaysCreatePendingExecution, BatchOperation_Id);

        /// <summary>
        /// Example: target deployment 42 belongs to stage deployment 40, whose targets are 41, 42
        /// and 43. The root CTE resolves 40, and the rows are 40, 41, 42 and 43, ordered by id.
        /// Asking for 40 itself gives the same rows. An execution that is neither a target nor a
        /// stage deployment with targets returns only its own row.
        /// </summary>
        public static List<Executions_Related> Executions_GetExecutionAndRelated(int executionId) => Context.Default.Executions_GetExecutionAndRelated(executionId);
        public static Task<List<Executions_Related>> Executions_GetExecutionAndRelatedAsync(int executionId) => Context.Default.Executions_GetExecutionAndRelatedAsync(executionId);
        /// <summary>
        /// Example: stage deployment 40 is pending, target 41 is executing (X) and target 42 is
        /// pending. Rows 40 and 42 get run state C, status E and an end date; 41 keeps X and only
        /// receives the cancel date and user. Rows already canceled or in run state C are skipped,
        /// so a repeated call changes nothing and keeps the first cancel's user and time.
        /// </summary>
        public static Task Executions_CancelExecutionAsync(int executionId) => Context.Default.Executions_CancelExecutionAsync(executionId);

        /// <summary>
        /// An execution's actions stay listed until its run state is C, whether or not each action
        /// is complete. Each row adds the application, release and build of its execution.
        /// </summary>
        public static List<ManualActionsInProgress_Extended> Executions_GetManualActionsInProgress(int? Execution_Id, int? Application_Id) => Context.Default.Executions_GetManualActionsInProgress(Execution_Id, Application_Id);
        /// <summary>
        /// With no sequence, the action gets the next number for its execution (1 for the first).
        /// With a sequence, only non-null arguments change columns. Completion is one-way: the
        /// indicator is ORed and ActionCompleted_Date is set only while null. So completing twice
        /// keeps the first completion time, while Complete_User_Name takes the later name.
        /// </summary>
        public static int Executions_CreateOrUpdateManualAction(int Execution_Id, string Complete_UserName, string Comment_Text, string ExternalLink_Text, string ExternalLink_Url, int? ManualAction_Sequence = null, string Task_Name = null, string Task_Description = null, string AssignedTo_Principal_Name = null)
            => Context.Default.Executions_CreateOrUpdateManualAction(Execution_Id, Complete_UserName, Comment_Text, ExternalLink_Text, ExternalLink_Url, ManualAction_Sequence, Task_Name, Task_Description, AssignedTo_Principal_Name);

        /// <summary>
        /// The RetentionPolicyExecutions row keeps the policy id and simulation flag, which
        /// Executions_GetRetentionPolicyExecutionAsync reads back. The Executions row records the
        /// current user as creator. Once completed, the run falls under
        /// Executions_PurgeSystemExecutionsAsync, which keeps only the newest of modes R, T and M.
        /// </summary>
        public static Task<int?> Executions_CreateRetentionPolicyExecutionAsync(int retentionPolicyId, bool simulation, bool highAvailabilityActive) => Context.Default.Executions_CreateRetentionPolicyExecutionAsync(retentionPolicyId, simulation, highAvailabilityActive);

        partial class Context
        {
            /// <summary>
            /// Base query over the view; callers append a WHERE on its unqualified column names.
            /// </summary>
            private const string ExtendedSql = "SELECT * FROM Executions_Extended";

            /// <summary>The columns of Executions_Extended joined with a mode's detail table <c>d</c>.</summary>
            private static string DetailSql(string detailColumns, string detailTable) =>
                $"SELECT x.*, {detailColumns} FROM Executions_Extended x JOIN {detailTable} d ON d.Execution_Id = x.Execution_Id WHERE x.Execution_Id = @executionId";

            public Executions_Extended Executions_GetExecution(int executionId) => this.QueryFirst<Executions_Extended>(ExtendedSql + " WHERE Execution_Id = @executionId", new { executionId });
            /// <summary>
            /// Same SQL as the synchronous form. A null executionId matches no row, since
            /// Execution_Id = NULL is never true in SQL.
            /// </summary>
            public Task<Executions_Extended> Executions_GetExecutionAsync(int? executionId) => this.QueryFirstAsync<Executions_Extended>(ExtendedSql + " WHERE Execution_Id = @executionId", new { executionId });

            /// <summary>The newest executions first, filtered by run state and status when given.</summary>
            public List<Executions_Extended> Executions_GetExecutions(int? count, string runStateCode, string statusCode) => this.Query<Executions_Extended>(
                ExtendedSql + " WHERE (@runStateCode::text IS NULL OR ExecutionRunState_Code = @runStateCode) AND (@statusCode::text IS NULL OR ExecutionStatus_Code = @statusCode)"
                + " ORDER BY Execution_Id DESC LIMIT COALESCE(@count, 25)",
                new { count, runStateCode, statusCode });

            /// <summary>
            /// DetailSql joins the detail table with an inner join, so a row comes back only when
            /// the execution has that mode's detail row. The build trigger and event listener reads
            /// follow the same rule.
            /// </summary>
            public ManualExecutions_Extended Executions_GetManualExecution(int executionId) =>
                this.QueryFirst<ManualExecutions_Extended>(DetailSql("d.ExecutionType_Name, d.ManualExecution_Configuration", "ManualExecutions"), new { executionId });

            public Task<BuildTriggerExecutions_Extended> Executions_GetBuildTriggerExecutionAsync(int executionId) =>
                this.QueryFirstAsync<BuildTriggerExecutions_Extended>(DetailSql("d.Plan_Name, d.RepositoryMonitor_Id, d.RepositoryMonitor_Name, d.Webhook_Name, d.ReleaseNumberFilter_Text", "BuildTriggerExecutions"), new { executionId });

            public Task<EventListenerExecutions_Extended> Executions_GetEventListenerExecutionAsync(int executionId) =>
                this.QueryFirstAsync<EventListenerExecutions_Extended>(DetailSql("d.EventListener_Id, d.EventOccurence_Id, d.PlanText_Bytes", "EventListenerExecutions"), new { executionId });

            /// <summary>
            /// Reads the detail table alone, so unlike the other mode reads it returns none of the
            /// Executions_Extended columns.
            /// </summary>
            public Task<RetentionPolicyExecutions> Executions_GetRetentionPolicyExecutionAsync(int executionId) =>
                this.QueryFirstAsync<RetentionPolicyExecutions>("SELECT Execution_Id, RetentionPolicy_Id, Simulation_Indicator FROM RetentionPolicyExecutions WHERE Execution_Id = @executionId", new { executionId });

            /// <summary>
            /// Pipeline_Name comes from the build when the execution has one, else from the
            /// release. Both joins are LEFT, so an execution with neither still returns a row with
            /// a null name. The inner join to PipelineStageDeploymentExecutions limits the result
            /// to stage deployments.
            /// </summary>
            private const string StageDeploymentSql =
                "SELECT x.*, COALESCE(b.Pipeline_Name, r.Pipeline_Name) AS Pipeline_Name, d.PipelineStage_Name FROM Executions_Extended x"
                + " JOIN PipelineStageDeploymentExecutions d ON d.Execution_Id = x.Execution_Id LEFT JOIN Builds b ON b.Build_Id = x.Build_Id LEFT JOIN Releases r ON r.Release_Id = x.Release_Id"
                + " WHERE x.Execution_Id = @executionId";

            public PipelineStageDeploymentExecutions_Extended Executions_GetPipelineStageDeploymentExecution(int executionId) => this.QueryFirst<PipelineStageDeploymentExecutions_Extended>(StageDeploymentSql, new { executionId });
            public Task<PipelineStageDeploymentExecutions_Extended> Executions_GetPipelineStageDeploymentExecutionAsync(int executionId) => this.QueryFirstAsync<PipelineStageDeploymentExecutions_Extended>(StageDeploymentSql, new { executionId });

            /// <summary>
            /// Scopes come in sequence order, which is creation order because
            /// Executions_CreateLogScopeAsync numbers them MAX + 1 from 1. HighestLogEntry_Level
            /// looks only at entries of that exact scope, not of its child scopes. It is null for a
            /// scope without entries, because MAX over no rows is null.
            /// </summary>
            private const string LogScopesSql =
                "SELECT s.Execution_Id, s.Scope_Sequence, s.Parent_Scope_Sequence, s.Scope_Name, s.Start_Date, s.End_Date,"
                + " (SELECT MAX(l.LogEntry_Level) FROM ExecutionLogEntries l WHERE l.Execution_Id = s.Execution_Id AND l.Scope_Sequence = s.Scope_Sequence) AS HighestLogEntry_Level"
                + " FROM ExecutionLogScopes s WHERE s.Execution_Id = @executionId ORDER BY s.Scope_Sequence";
            public List<ScopedExecutionLogs> Executions_GetExecutionLogScopes(int executionId) => this.Query<ScopedExecutionLogs>(LogScopesSql, new { executionId });

            /// <summary>The entries of an execution (of one scope when given) in order; debug entries only when <paramref name="viewDebugLogs"/>.</summary>
            private const string LogEntriesSql =
                "SELECT Execution_Id, Scope_Sequence, LogEntry_Sequence, LogEntry_Level, LogEntry_Text, LogEntry_Date FROM ExecutionLogEntries"
                + " WHERE Execution_Id = @executionId AND (@scopeSequence::int IS NULL OR Scope_Sequence = @scopeSequence) AND (@viewDebugLogs OR LogEntry_Level > 0) AND (@level::int IS NULL OR LogEntry_Level >= @level)"
                + " ORDER BY LogEntry_Sequence";
            /// <summary>
            /// The ::int casts give PostgreSQL a type for a null parameter so the IS NULL tests can
            /// run. Example: scopeSequence 3, viewDebugLogs false and level 2 return scope 3's
            /// entries of level 2 and up. Level 0 entries drop out whenever viewDebugLogs is false.
            /// Executions_AddLogEntry numbers LogEntry_Sequence per execution, so the order is
            /// write order across scopes.
            /// </summary>
            public List<ScopedExecutionLogEntries> Executions_GetLogEntries(int executionId, int? scopeSequence = null, bool viewDebugLogs = true, int? level = null) => this.Query<ScopedExecutionLogEntries>(LogEntriesSql, new { executionId, scopeSequence, viewDebugLogs, level });

            /// <summary>
            /// Every entry of the execution in order, for the log download. Entries are stored as
            /// written (nothing is kept in a redacted form), so <paramref name="isRedacted"/> selects the same rows.
            /// </summary>
            public List<ScopedExecutionLogEntries> Executions_GetLogEntries(int execution_Id, Privobex.Data.YNIndicator isRedacted) => this.Executions_GetLogEntries(execution_Id, null, true);
            public Task<List<ScopedExecutionLogEntries>> Executions_GetLogEntriesAsync(int executionId, int? scopeSequence = null, bool viewDebugLogs = true) => this.QueryAsync<ScopedExecutionLogEntries>(LogEntriesSql, new { executionId, scopeSequence, viewDebugLogs, level = (int?)null });

            /// <summary>
            /// Adds a log scope to the execution, numbered after its last one, and returns its sequence.
            /// </summary>
            public Task<int?> Executions_CreateLogScopeAsync(int executionId, byte[] scopeName, int? parentScopeSequence, DateTime startDate, DateTime? endDate) => this.ScalarAsync<int?>(
                "INSERT INTO ExecutionLogScopes (Execution_Id, Scope_Sequence, Parent_Scope_Sequence, Scope_Name, Start_Date, End_Date)"
                + " SELECT @executionId, COALESCE(MAX(Scope_Sequence), 0) + 1, @parentScopeSequence, @scopeName, @startDate, @endDate FROM ExecutionLogScopes WHERE Execution_Id = @executionId"
                + " RETURNING Scope_Sequence",
                new { executionId, scopeName = scopeName ?? new byte[0], parentScopeSequence, startDate = AsUtcDate(startDate), endDate = AsUtcDate(endDate) });

            /// <summary>
            /// Appends one entry to a scope of the execution, numbered after the execution's last entry.
            /// </summary>
            public void Executions_AddLogEntry(int executionId, int scopeSequence, int level, byte[] text, DateTime date) => this.Execute(
                "INSERT INTO ExecutionLogEntries (Execution_Id, Scope_Sequence, LogEntry_Sequence, LogEntry_Level, LogEntry_Text, LogEntry_Date)"
                + " SELECT @executionId, @scopeSequence, COALESCE(MAX(LogEntry_Sequence), 0) + 1, @level, @text, @date FROM ExecutionLogEntries WHERE Execution_Id = @executionId",
                new { executionId, scopeSequence, level, text, date = AsUtcDate(date) });

            /// <summary>
            /// The execution and those related to it: for a pipeline stage deployment or one of its target
            /// deployments, the stage deployment and every target deployment of it.
            /// </summary>
            private const string RelatedSql =
                "WITH root AS (SELECT COALESCE(t.PipelineStageDeploymentExecution_Id, e.Execution_Id) AS Execution_Id FROM Executions e"
                + " LEFT JOIN PipelineStageTargetExecutions t ON t.Execution_Id = e.Execution_Id WHERE e.Execution_Id = @executionId)"
                + " SELECT x.*, e.CreatedOn_Date, COALESCE(b.Pipeline_Name, r.Pipeline_Name) AS Pipeline_Name, COALESCE(t.PipelineStage_Name, s.PipelineStage_Name) AS PipelineStage_Name,"
                + " t.PipelineStageTarget_Index, COALESCE(t.Plan_Name, bt.Plan_Name) AS Plan_Name, m.ExecutionType_Name, m.ManualExecution_Configuration, bt.RepositoryMonitor_Name, bt.Webhook_Name"
                + " FROM Executions_Extended x JOIN Executions e ON e.Execution_Id = x.Execution_Id"
                + " LEFT JOIN Builds b ON b.Build_Id = x.Build_Id LEFT JOIN Releases r ON r.Release_Id = x.Release_Id"
                + " LEFT JOIN PipelineStageTargetExecutions t ON t.Execution_Id = x.Execution_Id LEFT JOIN PipelineStageDeploymentExecutions s ON s.Execution_Id = x.Execution_Id"
                + " LEFT JOIN ManualExecutions m ON m.Execution_Id = x.Execution_Id LEFT JOIN BuildTriggerExecutions bt ON bt.Execution_Id = x.Execution_Id"
                + " WHERE x.Execution_Id = @executionId OR x.Execution_Id = (SELECT Execution_Id FROM root) OR t.PipelineStageDeploymentExecution_Id = (SELECT Execution_Id FROM root)"
                + " ORDER BY x.Execution_Id";
            /// <summary>
            /// The root CTE maps a target deployment to its stage deployment through
            /// PipelineStageTargetExecutions and leaves any other id as it is. The WHERE then takes
            /// the execution itself, the root, and every target whose stage deployment is the root.
            /// </summary>
            public List<Executions_Related> Executions_GetExecutionAndRelated(int executionId) => this.Query<Executions_Related>(RelatedSql, new { executionId });
            public Task<List<Executions_Related>> Executions_GetExecutionAndRelatedAsync(int executionId) => this.QueryAsync<Executions_Related>(RelatedSql, new { executionId });

            /// <summary>
            /// Records that the signed-in user canceled the execution (and the target deployments of a stage
            /// deployment); those still pending end at once with status E, running ones are stopped by the service.
            /// </summary>
            public Task Executions_CancelExecutionAsync(int executionId) => this.ExecuteAsync(
                "WITH c AS (SELECT Execution_Id FROM Executions WHERE Execution_Id = @executionId"
                + " UNION SELECT Execution_Id FROM PipelineStageTargetExecutions WHERE PipelineStageDeploymentExecution_Id = @executionId)"
                + " UPDATE Executions e SET CanceledOn_Date = now(), CanceledBy_User_Name = @userName,"
                + " ExecutionRunState_Code = CASE WHEN e.ExecutionRunState_Code = 'P' THEN 'C' ELSE e.ExecutionRunState_Code END,"
                + " ExecutionStatus_Code = CASE WHEN e.ExecutionRunState_Code = 'P' THEN 'E' ELSE e.ExecutionStatus_Code END,"
                + " End_Date = CASE WHEN e.ExecutionRunState_Code = 'P' THEN now() ELSE e.End_Date END"
                + " FROM c WHERE e.Execution_Id = c.Execution_Id AND e.CanceledOn_Date IS NULL AND e.ExecutionRunState_Code <> 'C'",
                new { executionId, userName = CurrentUserName });

            /// <summary>
            /// The manual actions of the executions not completed yet (of one execution or application when given).
            /// </summary>
            public List<ManualActionsInProgress_Extended> Executions_GetManualActionsInProgress(int? Execution_Id, int? Application_Id) => this.Query<ManualActionsInProgress_Extended>(
                "SELECT a.*, x.Application_Id, x.Application_Name, x.Release_Id, x.Release_Name, x.Build_Id, x.Build_Number"
                + " FROM ManualActions a JOIN Executions_Extended x ON x.Execution_Id = a.Execution_Id"
                + " WHERE x.ExecutionRunState_Code <> 'C' AND (@Execution_Id::int IS NULL OR a.Execution_Id = @Execution_Id) AND (@Application_Id::int IS NULL OR x.Application_Id = @Application_Id)"
                + " ORDER BY a.ActionStarted_Date, a.Execution_Id, a.ManualAction_Sequence",
                new { Execution_Id, Application_Id });

            /// <summary>
            /// Adds a manual action to the execution (no sequence given: it needs <paramref name="Task_Name"/>), or
            /// updates one; a <paramref name="Complete_UserName"/> marks it completed by that user. Returns its sequence.
            /// </summary>
            public int Executions_CreateOrUpdateManualAction(int Execution_Id, string Complete_UserName, string Comment_Text, string ExternalLink_Text, string ExternalLink_Url, int? ManualAction_Sequence = null, string Task_Name = null, string Task_Description = null, string AssignedTo_Principal_Name = null) => this.Scalar<int>(
                ManualAction_Sequence == null
                    ? "INSERT INTO ManualActions (Execution_Id, ManualAction_Sequence, Task_Name, Task_Description, AssignedTo_Principal_Name, ActionComplete_Indicator, Complete_User_Name, ActionCompleted_Date, Comment_Text, ExternalLink_Text, ExternalLink_Url)"
                      + " SELECT @Execution_Id, COALESCE(MAX(ManualAction_Sequence), 0) + 1, @Task_Name, @Task_Description, @AssignedTo_Principal_Name, @Complete_UserName IS NOT NULL, @Complete_UserName,"
                      + " CASE WHEN @Complete_UserName IS NOT NULL THEN now() END, @Comment_Text, @ExternalLink_Text, @ExternalLink_Url FROM ManualActions WHERE Execution_Id = @Execution_Id RETURNING ManualAction_Sequence"
                    : "UPDATE ManualActions SET Task_Name = COALESCE(@Task_Name, Task_Name), Task_Description = COALESCE(@Task_Description, Task_Description), AssignedTo_Principal_Name = COALESCE(@AssignedTo_Principal_Name, AssignedTo_Principal_Name),"
                      + " ActionComplete_Indicator = ActionComplete_Indicator OR @Complete_UserName IS NOT NULL, Complete_User_Name = COALESCE(@Complete_UserName, Complete_User_Name),"
                      + " ActionCompleted_Date = CASE WHEN ActionCompleted_Date IS NULL AND @Complete_UserName IS NOT NULL THEN now() ELSE ActionCompleted_Date END,"
                      + " Comment_Text = COALESCE(@Comment_Text, Comment_Text), ExternalLink_Text = COALESCE(@ExternalLink_Text, ExternalLink_Text), ExternalLink_Url = COALESCE(@ExternalLink_Url, ExternalLink_Url)"
                      + " WHERE Execution_Id = @Execution_Id AND ManualAction_Sequence = @ManualAction_Sequence RETURNING ManualAction_Sequence",
                new { Execution_Id, Complete_UserName, Comment_Text, ExternalLink_Text, ExternalLink_Url, ManualAction_Sequence, Task_Name, Task_Description, AssignedTo_Principal_Name });

            /// <summary>
            /// Creates a pending run (mode R) of the retention policy, made by the signed-in user, and returns its id;
            /// <paramref name="simulation"/> is recorded with it. The execution dispatcher runs it.
            /// </summary>
            public Task<int?> Executions_CreateRetentionPolicyExecutionAsync(int retentionPolicyId, bool simulation, bool highAvailabilityActive) => this.ScalarAsync<int?>(
                "WITH e AS (INSERT INTO Executions (ExecutionMode_Code, ExecutionRunState_Code, CreatedBy_User_Name) VALUES ('R', 'P', @userName) RETURNING Execution_Id)"
                + " INSERT INTO RetentionPolicyExecutions (Execution_Id, RetentionPolicy_Id, Simulation_Indicator) SELECT Execution_Id, @retentionPolicyId, @simulation FROM e RETURNING Execution_Id",
                new { retentionPolicyId, simulation, userName = CurrentUserName });

            /// <summary>
            /// The CTE inserts the Executions row (mode M, run state P) and feeds its new id to the
            /// ManualExecutions insert. Both rows are written by one statement, and the returned id
            /// is the new execution's.
            /// </summary>
            private const string CreateManualSql =
                "WITH e AS (INSERT INTO Executions (ExecutionMode_Code, ExecutionRunState_Code, CreatedBy_User_Name) VALUES ('M', 'P', @userName) RETURNING Execution_Id)"
                + " INSERT INTO ManualExecutions (Execution_Id, ExecutionType_Name, ManualExecution_Configuration) SELECT Execution_Id, @name, @data FROM e RETURNING Execution_Id";

            /// <summary>
            /// Creates a pending manual execution (mode M) of the named kind whose work is the persisted object
            /// XML <paramref name="pipelineXml"/>, and returns its id. The execution dispatcher runs it, in
            /// high availability mode or not (<paramref name="highAvailabilityActive"/>); there is no batch table,
            /// so <paramref name="batchOperationId"/> is not stored.
            /// </summary>
            public int? Executions_CreateManualExecution(string context, string pipelineXml, bool? highAvailabilityActive, int? batchOperationId = null) =>
                this.Scalar<int?>(CreateManualSql, new { name = context, data = pipelineXml, userName = CurrentUserName });
            /// <summary>
            /// Shares CreateManualSql with the synchronous form, so both create the same pending
            /// mode M pair of rows.
            /// </summary>
            public Task<int?> Executions_CreateManualExecutionAsync(string ManualExecutionName, string ManualExecutionData, bool? AlwaysCreatePendingExecution, int? BatchOperation_Id = null) =>
                this.ScalarAsync<int?>(CreateManualSql, new { name = ManualExecutionName, data = ManualExecutionData, userName = CurrentUserName });

            /// <summary>
            /// Creates a pending event listener execution (mode E) of the plan and returns its id. It has the
            /// application, release and build of the execution <paramref name="executionId"/> (a stage
            /// deployment whose own listener it is), else of the execution the occurrence names (as DEPCMP
            /// does), else the occurrence's application with the release and build its details name by
            /// number (as BLDDEP's do).
            /// </summary>
            public Task<int> Executions_CreateEventListenerExecutionAsync(int? eventListenerId, int? eventOccurenceId, byte[] planTextBytes, int? executionId = null) => this.ScalarAsync<int>(
                "WITH e AS (INSERT INTO Executions (ExecutionMode_Code, ExecutionRunState_Code, Application_Id, Release_Id, Build_Id)"
                + " SELECT 'E', 'P', COALESCE(x.Application_Id, o.Application_Id), COALESCE(x.Release_Id, r.Release_Id), COALESCE(x.Build_Id, b.Build_Id)"
                + " FROM (SELECT @eventOccurenceId::int AS Occurence_Id, @executionId::int AS Execution_Id) p"
                + " LEFT JOIN EventOccurences o ON o.EventOccurence_Id = p.Occurence_Id"
                + " LEFT JOIN EventOccurenceDetails d ON d.EventOccurence_Id = p.Occurence_Id AND d.Detail_Name = 'Execution_Id'"
                + " LEFT JOIN Executions x ON x.Execution_Id = COALESCE(p.Execution_Id, d.Detail_Value::int)"
                + " LEFT JOIN EventOccurenceDetails rn ON rn.EventOccurence_Id = p.Occurence_Id AND rn.Detail_Name = 'Release_Number'"
                + " LEFT JOIN EventOccurenceDetails bn ON bn.EventOccurence_Id = p.Occurence_Id AND bn.Detail_Name = 'Build_Number'"
                + " LEFT JOIN Releases r ON r.Application_Id = o.Application_Id AND r.Release_Number = rn.Detail_Value"
                + " LEFT JOIN Builds b ON b.Release_Id = r.Release_Id AND b.Build_Number = bn.Detail_Value RETURNING Execution_Id)"
                + " INSERT INTO EventListenerExecutions (Execution_Id, EventListener_Id, EventOccurence_Id, PlanText_Bytes)"
                + " SELECT Execution_Id, @eventListenerId, @eventOccurenceId, @planTextBytes FROM e RETURNING Execution_Id",
                new { eventListenerId, eventOccurenceId, planTextBytes, executionId });

            /// <summary>
            /// Creates a pending deployment (mode B) of a pipeline stage deployment's build to one
            /// target of the stage (environment by name, null when none has it) and returns its id.
            /// </summary>
            public Task<int> Executions_CreatePipelineStageTargetExecutionAsync(int pipelineStageDeploymentExecutionId, string environmentName, string planName, int pipelineStageTargetIndex) => this.ScalarAsync<int>(
                "WITH e AS (INSERT INTO Executions (ExecutionMode_Code, ExecutionRunState_Code, Application_Id, Release_Id, Build_Id, Environment_Id, CreatedBy_User_Name)"
                + " SELECT 'B', 'P', x.Application_Id, x.Release_Id, x.Build_Id, (SELECT Environment_Id FROM Environments WHERE lower(Environment_Name) = lower(@environmentName)), x.CreatedBy_User_Name"
                + " FROM Executions x WHERE x.Execution_Id = @pipelineStageDeploymentExecutionId RETURNING Execution_Id)"
                + " INSERT INTO PipelineStageTargetExecutions (Execution_Id, PipelineStageDeploymentExecution_Id, PipelineStage_Name, Plan_Name, PipelineStageTarget_Index)"
                + " SELECT e.Execution_Id, d.Execution_Id, d.PipelineStage_Name, @planName, @pipelineStageTargetIndex FROM e, PipelineStageDeploymentExecutions d WHERE d.Execution_Id = @pipelineStageDeploymentExecutionId"
                + " RETURNING Execution_Id",
                new { pipelineStageDeploymentExecutionId, environmentName, planName, pipelineStageTargetIndex });

            /// <summary>
            /// Marks a pending execution as executing; false when it was no longer pending.
            /// </summary>
            public async Task<bool> Executions_BeginExecutionAsync(int executionId) =>
                await this.ExecuteAsync("UPDATE Executions SET ExecutionRunState_Code = 'X', Start_Date = now() WHERE Execution_Id = @executionId AND ExecutionRunState_Code = 'P'", new { executionId }).ConfigureAwait(false) > 0;

            /// <summary>
            /// Ends the execution with its status, and its log scopes still open; the promotion a stage
            /// deployment carries out is then Completed (Failed when the status is E), and a pipeline
            /// stage deployment (mode S) records the event DEPCMP with its stage, release, build and status.
            /// </summary>
            public Task Executions_CompleteExecutionAsync(int executionId, string statusCode) => this.ExecuteAsync(
                "UPDATE ExecutionLogScopes SET End_Date = now() WHERE Execution_Id = @executionId AND End_Date IS NULL;"
                + " UPDATE Executions SET ExecutionRunState_Code = 'C', ExecutionStatus_Code = @statusCode, End_Date = now() WHERE Execution_Id = @executionId;"
                + " UPDATE Promotions SET PromotionStatus_Name = CASE WHEN @statusCode = 'E' THEN 'Failed' ELSE 'Completed' END"
                + " WHERE Promotion_Id = (SELECT Promotion_Id FROM PipelineStageDeploymentExecutions WHERE Execution_Id = @executionId);"
                + " WITH o AS (INSERT INTO EventOccurences (Event_Code, User_Name, Application_Id)"
                + "  SELECT 'DEPCMP', CreatedBy_User_Name, Application_Id FROM Executions WHERE Execution_Id = @executionId AND ExecutionMode_Code = 'S' RETURNING EventOccurence_Id)"
                + " INSERT INTO EventOccurenceDetails (EventOccurence_Id, Detail_Name, Detail_Value)"
                + " SELECT o.EventOccurence_Id, d.name, d.value FROM o, Executions_Extended x JOIN PipelineStageDeploymentExecutions s ON s.Execution_Id = x.Execution_Id,"
                + "  LATERAL (VALUES ('Execution_Id', x.Execution_Id::text), ('PipelineStage_Name', s.PipelineStage_Name), ('Release_Number', x.Release_Number), ('Build_Number', x.Build_Number), ('ExecutionStatus_Code', @statusCode)) d(name, value)"
                + " WHERE x.Execution_Id = @executionId AND d.value IS NOT NULL",
                new { executionId, statusCode });

            /// <summary>
            /// Deletes completed system executions (retention policy, build trigger, manual) but the newest <paramref name="keepCount"/>.
            /// </summary>
            public Task Executions_PurgeSystemExecutionsAsync(int keepCount) => this.ExecuteAsync(
                "DELETE FROM Executions WHERE Execution_Id IN (SELECT Execution_Id FROM Executions WHERE ExecutionMode_Code IN ('R', 'T', 'M') AND ExecutionRunState_Code = 'C'"
                + " ORDER BY Execution_Id DESC OFFSET @keepCount)",
                new { keepCount });

            /// <summary>
            /// An Unspecified kind is taken as already UTC and only relabeled; Local is converted
            /// and Utc stays as is. Example: 10:00 Unspecified becomes 10:00 UTC, while 10:00 Local
            /// on a machine at UTC+2 becomes 08:00 UTC.
            /// </summary>
            private static DateTime AsUtcDate(DateTime date) => date.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(date, DateTimeKind.Utc) : date.ToUniversalTime();
            /// <summary>
            /// Null stays null, so a scope can be created with no end date.
            /// </summary>
            private static DateTime? AsUtcDate(DateTime? date) => date == null ? (DateTime?)null : AsUtcDate(date.Value);
        }
    }
}
