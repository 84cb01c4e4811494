using System;
using System.Linq;
using System.Threading.Tasks;
using Npgsql;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Windows.ServiceApplication;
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
        }

        [Fact]
        public async Task PolicyKeepingLastExecutionPurgesOlderOnes()
        {
            DB.Builds_GetBuildSlimById(0); // applies the schema
            int policyId;
            int[] executionIds;
            using (var conn = new NpgsqlConnection(SharedConfig.ConnectionString))
            using (var cmd = new NpgsqlCommand(
                "WITH a AS (INSERT INTO Applications (Application_Name) VALUES (@name) RETURNING Application_Id),"
                + " e AS (INSERT INTO Executions (ExecutionMode_Code, ExecutionRunState_Code, ExecutionStatus_Code, Start_Date, Application_Id)"
                + "  SELECT 'M', 'C', 'S', now() - make_interval(days => d), Application_Id FROM a, generate_series(1, 3) d RETURNING Execution_Id, Start_Date),"
                + " p AS (INSERT INTO RetentionPolicies (RetentionPolicy_Name, PurgeType_Code, PurgeIn_Application_Id, Retention_Count) SELECT @name, 'L', Application_Id, 1 FROM a RETURNING RetentionPolicy_Id)"
                + " SELECT (SELECT RetentionPolicy_Id FROM p), Execution_Id FROM e ORDER BY Start_Date DESC", conn))
            {
                cmd.Parameters.AddWithValue("name", "Retain" + Guid.NewGuid().ToString("N").Substring(0, 12));
                conn.Open();
                using (var reader = cmd.ExecuteReader())
                {
                    var rows = Enumerable.Range(0, 3).Select(_ => { reader.Read(); return (policy: reader.GetInt32(0), execution: reader.GetInt32(1)); }).ToList();
                    policyId = rows[0].policy;
                    executionIds = rows.Select(r => r.execution).ToArray();
                }
            }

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
