/*
 * Runs retention policies end to end. Rows are inserted straight into the database with SQL, a
 * policy is saved or inserted, and an execution for it is created and run through
 * DeploymentTests.RunDispatcherAsync. The tests then check which rows and files remain and which
 * lines the log holds. One policy, saved through its page with the pipeline left at "(any)", keeps
 * two days of an application's executions. The other keeps one artifact, purges the older ones
 * with their files and removes a file whose build does not exist, after a simulation run that must
 * change nothing.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Npgsql;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Windows.ServiceApplication;
using Privobex.Consolation;
using Xunit;

namespace Privobex.BuildMaster.Tests
{
    /// <summary>
    /// Retention policy executions run by the service's execution dispatcher.
    /// </summary>
    [Collection("Database")]
    public class RetentionPolicyTests
    {
        public RetentionPolicyTests(TestDatabase database)
        {
            ConsoleApplication.Run(typeof(Program), new[] { "resetadminpassword" });
            WebUserContext.InvalidateCache();
        }

        [Fact]
        public async Task PolicySavedForAnyPipelineKeepingTwoDaysPurgesOlderExecutions()
        {
            DB.Builds_GetBuildSlimById(0); // applies the schema
            var name = "Retain" + Guid.NewGuid().ToString("N").Substring(0, 12);
            int applicationId;
            int[] executionIds;
            // A single statement creates an application and three completed manual executions
            // started 1, 2 and 3 days ago, and returns them newest first. So executionIds[0] is a
            // day old, and the other two are older than the two days kept.
            using (var conn = new NpgsqlConnection(SharedConfig.ConnectionString))
            using (var cmd = new NpgsqlCommand(
                "WITH a AS (INSERT INTO Applications (Application_Name) VALUES (@name) RETURNING Application_Id),"
                + " e AS (INSERT INTO Executions (ExecutionMode_Code, ExecutionRunState_Code, ExecutionStatus_Code, Start_Date, Application_Id)"
                + "  SELECT 'M', 'C', 'S', now() - make_interval(days => d), Application_Id FROM a, generate_series(1, 3) d RETURNING Execution_Id, Start_Date, Application_Id)"
                + " SELECT Application_Id, Execution_Id FROM e ORDER BY Start_Date DESC", conn))
            {
                cmd.Parameters.AddWithValue("name", name);
                conn.Open();
                using (var reader = cmd.ExecuteReader())
                {
                    // Reads exactly the three returned rows; every row carries the same
                    // application id.
                    var rows = Enumerable.Range(0, 3).Select(_ => { reader.Read(); return (application: reader.GetInt32(0), execution: reader.GetInt32(1)); }).ToList();
                    applicationId = rows[0].application;
                    executionIds = rows.Select(r => r.execution).ToArray();
                }
            }

            // saved as its page does, the pipeline left at "(any)"
            var save = Regex.Match(WebPageTestHelper.Get("/administration/retention/edit").Body, "\"SavePolicyUrl\":\"([^\"]+)\"").Groups[1].Value;
            // The save address comes from the edit page's JSON. The empty pipeline name is how the
            // page sends "(any)", and it is posted with PurgeType_Code L and 2 retention days.
            WebPageTestHelper.Post(save, new[] { WebPageTestHelper.Value("RetentionPolicy_Name", name), WebPageTestHelper.Value("PurgeType_Code", "L"), WebPageTestHelper.Value("PurgeIn_Application_Id", applicationId.ToString()),
                WebPageTestHelper.Value("PurgeIn_Pipeline_Name", ""), WebPageTestHelper.Value("Retention_Days_Count", "2"), WebPageTestHelper.Value("Active_Indicator", "true") });
            // The policy's id is found by its unique name among the policies listed with
            // YNIndicator.Yes.
            int policyId = DB.RetentionPolicies_GetRetentionPolicies(Privobex.Data.YNIndicator.Yes).Single(p => p.RetentionPolicy_Name == name).RetentionPolicy_Id;

            var executionId = await DB.RetentionPolicies_CreateExecutionAsync(policyId);
            await DeploymentTests.RunDispatcherAsync(executionId);

            // The retention execution must succeed; the one-day-old execution must stay, while the
            // two- and three-day-old ones must be gone.
            Assert.Equal("S", DB.Executions_GetExecution(executionId).ExecutionStatus_Code);
            Assert.NotNull(DB.Executions_GetExecution(executionIds[0]));
            Assert.Null(DB.Executions_GetExecution(executionIds[1]));
            Assert.Null(DB.Executions_GetExecution(executionIds[2]));
            var lines = DB.Executions_GetLogEntries(executionId).Select(e => PrivobexLib.UTF8Encoding.GetString(e.LogEntry_Text));
            Assert.Contains("Purged 2 execution(s) with their logs.", lines);
        }

        [Fact]
        public async Task ArtifactsPolicyKeepingOnePurgesTheOlderArtifactsWithTheirFilesAndTheOrphanedFiles()
        {
            DB.Builds_GetBuildSlimById(0); // applies the schema
            // Artifacts go to a new temporary folder, which is reset to null in finally so that
            // later tests do not use it.
            BuildMasterConfig.Artifacts.BasePath = Path.Combine(Path.GetTempPath(), "artifacts" + Guid.NewGuid().ToString("N"));
            try
            {
                var buildIds = new int[3];
                int policyId = 0;
                // Creates release 1.0 with builds 1 to 3, whose artifacts were created 3, 2 and 1
                // days ago, plus a type A policy keeping one artifact with orphan purging on. Rows
                // come back by build number, so buildIds[2] is the newest build.
                using (var conn = new NpgsqlConnection(SharedConfig.ConnectionString))
                using (var cmd = new NpgsqlCommand(
                    "WITH a AS (INSERT INTO Applications (Application_Name) VALUES (@name) RETURNING Application_Id),"
                    + " r AS (INSERT INTO Releases (Application_Id, Release_Number) SELECT Application_Id, '1.0' FROM a RETURNING Release_Id),"
                    + " b AS (INSERT INTO Builds (Release_Id, Build_Number) SELECT Release_Id, n::text FROM r, generate_series(1, 3) n RETURNING Build_Id, Build_Number),"
                    + " t AS (INSERT INTO BuildArtifacts (Build_Id, Artifact_Name, CreatedOn_Date) SELECT Build_Id, 'app', now() - make_interval(days => 4 - Build_Number::int) FROM b),"
                    + " p AS (INSERT INTO RetentionPolicies (RetentionPolicy_Name, PurgeType_Code, PurgeIn_Application_Id, Retention_Count, PurgeOrphanedArtifacts_Indicator) SELECT @name, 'A', Application_Id, 1, TRUE FROM a RETURNING RetentionPolicy_Id)"
                    + " SELECT Build_Id, (SELECT RetentionPolicy_Id FROM p) FROM b ORDER BY Build_Number", conn))
                {
                    cmd.Parameters.AddWithValue("name", "Retain" + Guid.NewGuid().ToString("N").Substring(0, 12));
                    conn.Open();
                    using (var reader = cmd.ExecuteReader())
                        for (int i = 0; reader.Read(); i++)
                            (buildIds[i], policyId) = (reader.GetInt32(0), reader.GetInt32(1));
                }
                // An artifact's file lies at base path, then build id folder, then name plus .zip.
                string ArtifactFile(int buildId, string name) => Path.Combine(BuildMasterConfig.Artifacts.BasePath, buildId.ToString(), name + ".zip");
                // each build's artifact, and the file of a build that is gone
                var files = buildIds.Select(id => ArtifactFile(id, "app")).Concat(new[] { ArtifactFile(buildIds[2] + 1000000, "app") }).ToArray();
                // Each file's content is its own path; only whether the file exists is checked
                // later.
                foreach (var file in files)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    File.WriteAllText(file, file);
                }

                // The simulation must report two artifacts it would purge and must leave every
                // file in place.
                var simulationId = (await DB.Executions_CreateRetentionPolicyExecutionAsync(policyId, true, false)).Value;
                await DeploymentTests.RunDispatcherAsync(simulationId);
                Assert.Contains("Would purge 2 artifact(s).", Lines(simulationId));
                Assert.All(files, f => Assert.True(File.Exists(f)));

                var executionId = await DB.RetentionPolicies_CreateExecutionAsync(policyId);
                await DeploymentTests.RunDispatcherAsync(executionId);
                Assert.Contains("Purged 2 artifact(s).", Lines(executionId));
                Assert.Contains("Purged 1 orphaned artifact file(s).", Lines(executionId));
                // Builds 1 and 2 must be marked purged and build 3 kept. Of the files, only build
                // 3's may remain, so the orphan file of a build id a million past the newest is
                // deleted too.
                Assert.Equal(new[] { true, true, false }, buildIds.Select(id => new DB.Context().Artifacts_GetBuildArtifacts(id).Single().Purged_Indicator));
                Assert.Equal(new[] { files[2] }, files.Where(File.Exists));
            }
            finally
            {
                BuildMasterConfig.Artifacts.BasePath = null;
            }
        }

        /// <summary>
        /// Decodes every log entry of the execution as UTF-8 text.
        /// </summary>
        private static string[] Lines(int executionId) => DB.Executions_GetLogEntries(executionId).Select(e => PrivobexLib.UTF8Encoding.GetString(e.LogEntry_Text)).ToArray();
    }
}
