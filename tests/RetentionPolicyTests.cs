using System;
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
                    var rows = Enumerable.Range(0, 3).Select(_ => { reader.Read(); return (application: reader.GetInt32(0), execution: reader.GetInt32(1)); }).ToList();
                    applicationId = rows[0].application;
                    executionIds = rows.Select(r => r.execution).ToArray();
                }
            }

            // saved as its page does, the pipeline left at "(any)"
            var save = Regex.Match(WebPageTestHelper.Get("/administration/retention/edit").Body, "\"SavePolicyUrl\":\"([^\"]+)\"").Groups[1].Value;
            WebPageTestHelper.Post(save, new[] { WebPageTestHelper.Value("RetentionPolicy_Name", name), WebPageTestHelper.Value("PurgeType_Code", "L"), WebPageTestHelper.Value("PurgeIn_Application_Id", applicationId.ToString()),
                WebPageTestHelper.Value("PurgeIn_Pipeline_Name", ""), WebPageTestHelper.Value("Retention_Days_Count", "2"), WebPageTestHelper.Value("Active_Indicator", "true") });
            int policyId = DB.RetentionPolicies_GetRetentionPolicies(Privobex.Data.YNIndicator.Yes).Single(p => p.RetentionPolicy_Name == name).RetentionPolicy_Id;

            var executionId = await DB.RetentionPolicies_CreateExecutionAsync(policyId);
            await DeploymentTests.RunDispatcherAsync(executionId);

            Assert.Equal("S", DB.Executions_GetExecution(executionId).ExecutionStatus_Code);
            Assert.NotNull(DB.Executions_GetExecution(executionIds[0]));
            Assert.Null(DB.Executions_GetExecution(executionIds[1]));
            Assert.Null(DB.Executions_GetExecution(executionIds[2]));
            var lines = DB.Executions_GetLogEntries(executionId).Select(e => PrivobexLib.UTF8Encoding.GetString(e.LogEntry_Text));
            Assert.Contains("Purged 2 execution(s) with their logs.", lines);
        }
    }
}
