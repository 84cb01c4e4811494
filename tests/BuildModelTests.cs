/*
 * Tests that build a fresh application, pipeline, release and build straight into PostgreSQL and
 * then drive BuildModel promotion and deployment and the build edit page against that data. The
 * tests share the TestDatabase fixture through the "Database" collection, so xUnit runs them one
 * after another, not in parallel with other tests in that collection. Each test reads its rows
 * back through DB and checks them.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Npgsql;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Windows.ServiceApplication;
using Privobex.Consolation;
using Xunit;

namespace Privobex.BuildMaster.Tests
{
    /// <summary>
    /// Promoting a build to a stage of its pipeline and deploying it there.
    /// </summary>
    [Collection("Database")]
    public class BuildModelTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so the admin password reset and cache clearing
        /// run before every test.
        /// </summary>
        public BuildModelTests(TestDatabase database)
        {
            ConsoleApplication.Run(typeof(Program), new[] { "resetadminpassword" });
            WebUserContext.InvalidateCache();
        }

        /// <summary>A build of a new application whose pipeline has the stages Integration and Testing.</summary>
        internal static int CreateBuild()
        {
            // This must come before the raw INSERT below, which needs the tables; its result is
            // ignored.
            DB.Builds_GetBuildSlimById(0); // applies the schema
            // Gives each build its own application, for example "App3f2a9c01b7de" (the first 12
            // hex digits of a GUID), so repeated runs on one database do not clash.
            var name = "App" + Guid.NewGuid().ToString("N").Substring(0, 12);
            // The stage order matters: Integration is first, and the refusal test relies on
            // Testing being second.
            var pipeline = new Pipeline { Name = "Standard", Stages = { new PipelineStage { Name = "Integration" }, new PipelineStage { Name = "Testing" } } };

            // One statement with chained CTEs inserts the application, the pipeline, a release
            // 1.0.0 and build 1, and returns the new Build_Id. The release's Pipeline_Name and the
            // pipeline row's name must both match pipeline.Name, "Standard".
            using (var conn = new NpgsqlConnection(SharedConfig.ConnectionString))
            using (var cmd = new NpgsqlCommand(
                "WITH a AS (INSERT INTO Applications (Application_Name) VALUES (@name) RETURNING Application_Id),"
                + " i AS (INSERT INTO RaftItems (Application_Id, RaftItemType_Code, RaftItem_Name, Content_Bytes) SELECT Application_Id, 4, 'Standard', @pipeline FROM a),"
                + " r AS (INSERT INTO Releases (Application_Id, Release_Number, Pipeline_Name) SELECT Application_Id, '1.0.0', 'Standard' FROM a RETURNING Release_Id)"
                + " INSERT INTO Builds (Release_Id, Build_Number) SELECT Release_Id, '1' FROM r RETURNING Build_Id", conn))
            {
                cmd.Parameters.AddWithValue("name", name);
                // The pipeline is stored as the UTF-8 bytes of its JSON.
                cmd.Parameters.AddWithValue("pipeline", PrivobexLib.UTF8Encoding.GetBytes(pipeline.ToJson()));
                conn.Open();
                return (int)cmd.ExecuteScalar();
            }
        }

        [Fact]
        public async Task PromotedBuildIsDeployedByPendingStageExecution()
        {
            var build = new BuildModel(CreateBuild(), null);

            // The promotion id feeds the deployment, which gets one variable, Color=blue.
            int promotionId = await build.PromoteBuildAsync("Integration", "first", false);
            int executionId = await build.DeployBuildAsync(promotionId, new Dictionary<string, string> { ["Color"] = "blue" }, null);

            // The assertions tie the execution to this build, the Integration stage and the
            // Standard pipeline, and check that the build's latest stage moved to Integration.
            var execution = await DB.Executions_GetPipelineStageDeploymentExecutionAsync(executionId);
            Assert.Equal("S", execution.ExecutionMode_Code);
            Assert.Equal("P", execution.ExecutionRunState_Code);
            Assert.Equal(build.Build.Build_Id, execution.Build_Id);
            Assert.Equal("Integration", execution.PipelineStage_Name);
            Assert.Equal("Standard", execution.Pipeline_Name);
            Assert.Equal("Integration", DB.Builds_GetBuildSlimById(build.Build.Build_Id).Latest_PipelineStage_Name);
        }

        [Fact]
        public void EditBuildPreselectsTheBuildsPipeline()
        {
            int buildId = CreateBuild();
            // The application was inserted by raw SQL, so the cache is cleared for the page to
            // read it.
            ApplicationCache.Invalidate();

            var page = WebPageTestHelper.Get("/builds/edit?BuildId=" + buildId);

            Assert.Contains("<option value=\"Standard\" selected=\"selected\">Standard</option>", page.Body);
        }

        [Fact]
        public async Task PromotionToSecondStageFromNowhereIsRefused()
        {
            var build = new BuildModel(CreateBuild());

            // The build was never promoted to Integration, so going straight to the second stage
            // must throw.
            await Assert.ThrowsAsync<InvalidOperationException>(() => build.PromoteBuildAsync("Testing", null, false));
            // After the refusal, no stage is recorded for the build.
            Assert.Null(DB.Builds_GetBuildSlimById(build.Build.Build_Id).Latest_PipelineStage_Name);
        }
    }
}
