/*
 * Reads a build in its slim shape and turns a promotion into a deployment execution.
 * Builds_PromoteBuildAsync sets the build's stages and inserts a promotion in state
 * AwaitingExecution. Builds_CreatePipelineStageDeploymentExecutionAsync then takes that promotion
 * id, marks it Executing, and creates the pending execution, its stage-deployment row and its
 * variables in one statement, so the promotion must exist first. The execution's variables can
 * later be read, or overwritten by name, through its id. The slim column and FROM fragments
 * defined here are also spliced into the extended build queries.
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
        /// Each static method forwards to the Context.Default method of the same name.
        /// </summary>
        public static Builds_Slim Builds_GetBuildSlimById(int? buildId) => Context.Default.Builds_GetBuildSlimById(buildId);
        public static Task<Builds_Slim> Builds_GetBuildSlimByIdAsync(int? buildId) => Context.Default.Builds_GetBuildSlimByIdAsync(buildId);
        /// <summary>
        /// The query has no ORDER BY, so the rows come back in whatever order the database returns
        /// them.
        /// </summary>
        public static Task<List<(string Name, string Value)>> Executions_GetExecutionVariablesAsync(int executionId) => Context.Default.Executions_GetExecutionVariablesAsync(executionId);
        public static Task Executions_SetExecutionVariablesAsync(int executionId, IEnumerable<KeyValuePair<string, string>> variables) => Context.Default.Executions_SetExecutionVariablesAsync(executionId, variables);

        partial class Context
        {
            /// <summary>A build with its release and application; the pipeline is the build's, else its release's.</summary>
            private const string BuildSlimSql = "SELECT " + BuildSlimColumns + BuildSlimFrom + " WHERE b.Build_Id = @buildId";

            /// <summary>Builds_Slim columns of b (Builds) with r (its release, if any) and a (its application).</summary>
            private const string BuildSlimColumns =
                "b.Build_Id, b.Build_Number, COALESCE(b.Build_Sequence, b.Build_Id) AS Build_Sequence, b.Release_Id, r.Release_Number, COALESCE(r.Release_Name, r.Release_Number) AS Release_Name,"
                + " CASE r.ReleaseStatus_Code WHEN 'A' THEN 'Active' WHEN 'C' THEN 'Cancelled' WHEN 'D' THEN 'Deployed' ELSE r.ReleaseStatus_Code END AS ReleaseStatus_Name,"
                + " a.Application_Id, a.Application_Name, COALESCE(b.Pipeline_Name, r.Pipeline_Name) AS Pipeline_Name, b.BuildStatus_Code,"
                + " CASE b.BuildStatus_Code WHEN 'A' THEN 'Active' WHEN 'R' THEN 'Rejected' WHEN 'D' THEN 'Deployed' ELSE b.BuildStatus_Code END AS BuildStatus_Name,"
                + " b.CreatedOn_Date, b.CreatedBy_User_Name, b.Latest_PipelineStage_Name, b.Furthest_PipelineStage_Name, b.Rejected_Date, b.RejectedBy_User_Name, b.Rejection_Notes";
            /// <summary>
            /// Both joins are left joins, so a build with no release, or with no application found,
            /// still yields a row with nulls. The application is the build's own when set, else its
            /// release's. BuildSlimColumns also falls back: Build_Sequence to the build id and
            /// Release_Name to the release number.
            /// </summary>
            private const string BuildSlimFrom =
                " FROM Builds b LEFT JOIN Releases r ON r.Release_Id = b.Release_Id LEFT JOIN Applications a ON a.Application_Id = COALESCE(b.Application_Id, r.Application_Id)";

            /// <summary>
            /// A null buildId matches no build, since Build_Id = NULL is never true.
            /// </summary>
            public Builds_Slim Builds_GetBuildSlimById(int? buildId) => this.QueryFirst<Builds_Slim>(BuildSlimSql, new { buildId });
            public Task<Builds_Slim> Builds_GetBuildSlimByIdAsync(int? buildId) => this.QueryFirstAsync<Builds_Slim>(BuildSlimSql, new { buildId });

            /// <summary>
            /// Records the promotion of the build to the stage, which becomes the build's latest
            /// stage (and its furthest as given), and returns the promotion's id.
            /// </summary>
            public Task<int> Builds_PromoteBuildAsync(int build_Id, string pipelineStage_Name, string comments_Text, bool forced_Indicator, string promotedBy_User_Name, string furthest_PipelineStage_Name) => this.ScalarAsync<int>(
                "WITH b AS (UPDATE Builds SET Latest_PipelineStage_Name = @pipelineStage_Name, Furthest_PipelineStage_Name = @furthest_PipelineStage_Name WHERE Build_Id = @build_Id RETURNING Build_Id)"
                + " INSERT INTO Promotions (Build_Id, PipelineStage_Name, PromotedBy_User_Name, Comments_Text, Forced_Indicator, PromotionStatus_Name)"
                + " SELECT Build_Id, @pipelineStage_Name, @promotedBy_User_Name, @comments_Text, @forced_Indicator, 'AwaitingExecution' FROM b"
                + " RETURNING Promotion_Id",
                new { build_Id, pipelineStage_Name, comments_Text, forced_Indicator, promotedBy_User_Name, furthest_PipelineStage_Name });

            /// <summary>
            /// Creates a pending pipeline stage deployment (mode S) that carries out the build's
            /// promotion, starting at <paramref name="start_Date"/> (now when null), with the given
            /// variable values; the promotion is then executing. Returns the execution's id, or null
            /// when the build has no such promotion.
            /// </summary>
            public Task<int?> Builds_CreatePipelineStageDeploymentExecutionAsync(int build_Id, int promotion_Id, DateTime? start_Date, string createdBy_User_Name, IEnumerable<KeyValuePair<string, string>> variables)
            {
                // A null variables sequence is read as empty. The list is materialised once, so
                // the name and value arrays below come from the same pass and stay paired by
                // index.
                var list = (variables ?? Enumerable.Empty<KeyValuePair<string, string>>()).ToList();
                // Each step feeds the next: if p updates no promotion (an unknown id, or a
                // promotion of another build), e, d and v insert nothing and the result is null.
                // PostgreSQL runs data-modifying WITH clauses even when the final SELECT ignores
                // them, which is why v needs no reference. unnest pairs names[i] with values[i],
                // and an empty list adds no variables. A null start_Date stays null, so COALESCE
                // picks now().
                return this.ScalarAsync<int?>(
                    "WITH p AS (UPDATE Promotions SET PromotionStatus_Name = 'Executing' WHERE Promotion_Id = @promotion_Id AND Build_Id = @build_Id RETURNING Promotion_Id, Build_Id, PipelineStage_Name),"
                    + " e AS (INSERT INTO Executions (ExecutionMode_Code, ExecutionRunState_Code, Start_Date, Application_Id, Release_Id, Build_Id, CreatedBy_User_Name)"
                    + " SELECT 'S', 'P', COALESCE(@start_Date, now()), COALESCE(b.Application_Id, r.Application_Id), b.Release_Id, b.Build_Id, @createdBy_User_Name"
                    + " FROM p JOIN Builds b ON b.Build_Id = p.Build_Id LEFT JOIN Releases r ON r.Release_Id = b.Release_Id RETURNING Execution_Id),"
                    + " d AS (INSERT INTO PipelineStageDeploymentExecutions (Execution_Id, PipelineStage_Name, Promotion_Id) SELECT e.Execution_Id, p.PipelineStage_Name, p.Promotion_Id FROM e, p RETURNING Execution_Id),"
                    + " v AS (INSERT INTO ExecutionVariables (Execution_Id, Variable_Name, Variable_Value) SELECT d.Execution_Id, n.Name, n.Value FROM d, unnest(@names::text[], @values::text[]) AS n (Name, Value))"
                    + " SELECT Execution_Id FROM d",
                    new
                    {
                        build_Id,
                        promotion_Id,
                        start_Date = start_Date == null ? (DateTimeOffset?)null : new DateTimeOffset(AsUtcDate(start_Date.Value)),
                        createdBy_User_Name,
                        names = list.Select(v => v.Key).ToArray(),
                        values = list.Select(v => v.Value).ToArray()
                    });
            }

            /// <summary>The variable values given to the (pipeline stage deployment) execution.</summary>
            public Task<List<(string Name, string Value)>> Executions_GetExecutionVariablesAsync(int executionId) => this.QueryAsync<(string Name, string Value)>(
                "SELECT Variable_Name, Variable_Value FROM ExecutionVariables WHERE Execution_Id = @executionId", new { executionId });

            /// <summary>Gives the (pipeline stage deployment) execution these variable values, in place of any it had under their names.</summary>
            public Task Executions_SetExecutionVariablesAsync(int executionId, IEnumerable<KeyValuePair<string, string>> variables)
            {
                // Unlike the create method, this calls ToList directly, so a null variables
                // argument throws ArgumentNullException.
                var list = variables.ToList();
                // The upsert rests on the (Execution_Id, Variable_Name) conflict target. Names
                // already set get the new value, new names are added, and names not passed are
                // left alone. The same name twice in one call makes PostgreSQL reject the
                // statement, because ON CONFLICT DO UPDATE can't change a row twice.
                return this.ExecuteAsync(
                    "INSERT INTO ExecutionVariables (Execution_Id, Variable_Name, Variable_Value) SELECT @executionId, n.Name, n.Value FROM unnest(@names::text[], @values::text[]) AS n (Name, Value)"
                    + " ON CONFLICT (Execution_Id, Variable_Name) DO UPDATE SET Variable_Value = EXCLUDED.Variable_Value",
                    new { executionId, names = list.Select(v => v.Key).ToArray(), values = list.Select(v => v.Value).ToArray() });
            }
        }
    }
}
