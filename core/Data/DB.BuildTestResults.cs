/*
 * Summarises and lists test results from BuildTestResults. Executions_Extended supplies the
 * application, release and build, and a left join to PipelineStageTargetExecutions supplies the
 * stage, which stays null for other executions. Two shared SELECT constants carry the columns and
 * joins, and each method appends its own WHERE, ORDER BY and LIMIT; the group-summary query also
 * needs GroupResultsGroupBy between those. Optional filters take the form @p::type IS NULL OR
 * column = @p, the cast giving a null parameter a type PostgreSQL can infer. LIMIT with a null
 * count returns every row.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data
{
    partial class DB
    {
        /// <summary>
        /// The build's group summaries, newest execution first and groups by name within it; no
        /// LIMIT applies.
        /// </summary>
        public static List<BuildTestResults_TestGroupResults> BuildTestResults_GetTestGroupResultsForBuild(int buildId) => Context.Default.BuildTestResults_GetTestGroupResultsForBuild(buildId);
        /// <summary>
        /// count limits rows, and there is one row per execution and group, not per execution. With
        /// three groups per execution, a count of 10 returns three executions plus one group of a
        /// fourth. Executions without a build are left out, and a null count returns everything.
        /// </summary>
        public static Task<List<BuildTestResults_TestGroupResults>> BuildTestResults_GetTestGroupResultsForApplicationAsync(int? applicationId, string releaseNumber, string buildNumber, string groupName, int? count) => Context.Default.BuildTestResults_GetTestGroupResultsForApplicationAsync(applicationId, releaseNumber, buildNumber, groupName, count);
        public static List<BuildTestResults_AllGroups> BuildTestResults_GetAllGroups() => Context.Default.BuildTestResults_GetAllGroups();
        public static Task<List<BuildTestResults_AllGroups>> BuildTestResults_GetAllGroupsAsync() => Context.Default.BuildTestResults_GetAllGroupsAsync();
        /// <summary>
        /// A null groupName returns all of the execution's groups, ordered by group and then test
        /// sequence.
        /// </summary>
        public static List<BuildTestResults_Extended> BuildTestResults_GetTestResults(int executionId, string groupName = null) => Context.Default.BuildTestResults_GetTestResults(executionId, groupName);
        /// <summary>
        /// Returns a list: with a null groupName the test sequence is matched in every group of the
        /// execution, so several rows can come back. Give the group to get one.
        /// </summary>
        public static List<BuildTestResults_Extended> BuildTestResults_GetTestLog(int executionId, string groupName, int testSequence) => Context.Default.BuildTestResults_GetTestLog(executionId, groupName, testSequence);
        /// <summary>
        /// testName is compared with =, so a null one matches nothing. The other filters are
        /// optional, and a null count returns the whole history, newest test start first.
        /// </summary>
        public static List<BuildTestResults_Extended> BuildTestResults_GetTestHistory(string testName, string groupName, int? applicationId, string testStatusCode, int? count) => Context.Default.BuildTestResults_GetTestHistory(testName, groupName, applicationId, testStatusCode, count);

        partial class Context
        {
            /// <summary>Each execution's results per test group, counted by status.</summary>
            private const string GroupResultsSql =
                "SELECT x.Execution_Id, x.Start_Date AS ExecutionStart_Date, x.Application_Id, x.Application_Name, x.Release_Id, x.Release_Number, x.Release_Name, x.Build_Id, x.Build_Number,"
                + " d.PipelineStage_Name, t.Group_Name, COUNT(*)::int AS Total_Tests, COUNT(*) FILTER (WHERE t.TestStatus_Code = 'P')::int AS Passed_Tests,"
                + " COUNT(*) FILTER (WHERE t.TestStatus_Code = 'F')::int AS Failed_Tests, COUNT(*) FILTER (WHERE t.TestStatus_Code = 'I')::int AS Inconclusive_Tests"
                + " FROM BuildTestResults t JOIN Executions_Extended x ON x.Execution_Id = t.Execution_Id LEFT JOIN PipelineStageTargetExecutions d ON d.Execution_Id = t.Execution_Id";
            private const string GroupResultsGroupBy =
                " GROUP BY x.Execution_Id, x.Start_Date, x.Application_Id, x.Application_Name, x.Release_Id, x.Release_Number, x.Release_Name, x.Build_Id, x.Build_Number, d.PipelineStage_Name, t.Group_Name";

            /// <summary>
            /// The WHERE clause sits between the shared FROM and the GROUP BY, because rows must be
            /// filtered before they are grouped.
            /// </summary>
            public List<BuildTestResults_TestGroupResults> BuildTestResults_GetTestGroupResultsForBuild(int buildId) => this.Query<BuildTestResults_TestGroupResults>(
                GroupResultsSql + " WHERE x.Build_Id = @buildId" + GroupResultsGroupBy + " ORDER BY x.Start_Date DESC, t.Group_Name", new { buildId });

            /// <summary>Group results of the application's executions, newest first, filtered by each argument given.</summary>
            public Task<List<BuildTestResults_TestGroupResults>> BuildTestResults_GetTestGroupResultsForApplicationAsync(int? applicationId, string releaseNumber, string buildNumber, string groupName, int? count) => this.QueryAsync<BuildTestResults_TestGroupResults>(
                GroupResultsSql
                + " WHERE (@applicationId::int IS NULL OR x.Application_Id = @applicationId) AND (@releaseNumber::text IS NULL OR x.Release_Number = @releaseNumber)"
                + " AND (@buildNumber::text IS NULL OR x.Build_Number = @buildNumber) AND (@groupName::text IS NULL OR t.Group_Name = @groupName)"
                + " AND x.Build_Id IS NOT NULL" + GroupResultsGroupBy + " ORDER BY x.Start_Date DESC, t.Group_Name LIMIT @count",
                new { applicationId, releaseNumber, buildNumber, groupName, count });

            /// <summary>
            /// Collects names across all executions and applications, each once and in sorted
            /// order; both methods below run it.
            /// </summary>
            private const string AllGroupsSql = "SELECT DISTINCT Group_Name FROM BuildTestResults ORDER BY Group_Name";
            public List<BuildTestResults_AllGroups> BuildTestResults_GetAllGroups() => this.Query<BuildTestResults_AllGroups>(AllGroupsSql);
            public Task<List<BuildTestResults_AllGroups>> BuildTestResults_GetAllGroupsAsync() => this.QueryAsync<BuildTestResults_AllGroups>(AllGroupsSql);

            /// <summary>
            /// The duration is the ended-minus-started interval in seconds times 1000, cast to
            /// bigint, which rounds: a test from 10:00:00 to 10:00:02.5004 gives 2500. If either
            /// date is null, the duration is null.
            /// </summary>
            private const string TestResultsSql =
                "SELECT t.Execution_Id, x.Application_Id, x.Application_Name, x.Release_Id, x.Release_Number, x.Release_Name, x.Build_Id, x.Build_Number, d.PipelineStage_Name,"
                + " t.Group_Name, t.Test_Sequence, t.Test_Name, t.TestStatus_Code, t.TestResult_Text, t.TestStarted_Date, t.TestEnded_Date,"
                + " (EXTRACT(EPOCH FROM (t.TestEnded_Date - t.TestStarted_Date)) * 1000)::bigint AS TestDuration_Milliseconds"
                + " FROM BuildTestResults t JOIN Executions_Extended x ON x.Execution_Id = t.Execution_Id LEFT JOIN PipelineStageTargetExecutions d ON d.Execution_Id = t.Execution_Id";

            /// <summary>The execution's test results (of one group when given).</summary>
            public List<BuildTestResults_Extended> BuildTestResults_GetTestResults(int executionId, string groupName = null) => this.Query<BuildTestResults_Extended>(
                TestResultsSql + " WHERE t.Execution_Id = @executionId AND (@groupName::text IS NULL OR t.Group_Name = @groupName) ORDER BY t.Group_Name, t.Test_Sequence",
                new { executionId, groupName });

            /// <summary>One test result with its log text.</summary>
            public List<BuildTestResults_Extended> BuildTestResults_GetTestLog(int executionId, string groupName, int testSequence) => this.Query<BuildTestResults_Extended>(
                TestResultsSql + " WHERE t.Execution_Id = @executionId AND (@groupName::text IS NULL OR t.Group_Name = @groupName) AND t.Test_Sequence = @testSequence",
                new { executionId, groupName, testSequence });

            /// <summary>The results of the named test over time, newest first, filtered by each argument given.</summary>
            public List<BuildTestResults_Extended> BuildTestResults_GetTestHistory(string testName, string groupName, int? applicationId, string testStatusCode, int? count) => this.Query<BuildTestResults_Extended>(
                TestResultsSql
                + " WHERE t.Test_Name = @testName AND (@groupName::text IS NULL OR t.Group_Name = @groupName) AND (@applicationId::int IS NULL OR x.Application_Id = @applicationId)"
                + " AND (@testStatusCode::text IS NULL OR t.TestStatus_Code = @testStatusCode)"
                + " ORDER BY t.TestStarted_Date DESC LIMIT @count",
                new { testName, groupName, applicationId, testStatusCode, count });
        }
    }
}
