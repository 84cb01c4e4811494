/*
 * Queues event-listener executions from plan text, runs them with the shared dispatcher helper,
 * and checks the stored run state, status and log. RunPlanAsync is the common path: it stores the
 * plan as UTF-8 bytes, awaits DeploymentTests.RunDispatcherAsync for that execution id, and
 * returns the id for the assertions.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Windows.ServiceApplication;
using Xunit;

namespace Privobex.BuildMaster.Tests
{
    /// <summary>
    /// Event listener executions run by the service's execution dispatcher, with their log and
    /// final status written to the database.
    /// </summary>
    [Collection("Database")]
    public class ExecutionTests
    {
        public ExecutionTests(TestDatabase database)
        {
        }

        private static async Task<int> RunPlanAsync(string plan)
        {
            var executionId = await DB.Executions_CreateEventListenerExecutionAsync(null, null, PrivobexLib.UTF8Encoding.GetBytes(plan));
            await DeploymentTests.RunDispatcherAsync(executionId);
            return executionId;
        }

        [Fact]
        public async Task EventListenerPlanRunsThroughDispatcher()
        {
            var executionId = await RunPlanAsync("Log-Information \"hello\";");

            var execution = DB.Executions_GetExecution(executionId);
            Assert.Equal("C", execution.ExecutionRunState_Code);
            Assert.Equal("S", execution.ExecutionStatus_Code);
            // Log entries are stored as UTF-8 bytes, and a decoded line must equal hello exactly.
            var lines = DB.Executions_GetLogEntries(executionId).Select(e => PrivobexLib.UTF8Encoding.GetString(e.LogEntry_Text));
            Assert.Contains("hello", lines);
        }

        [Fact]
        public async Task UnknownOperationEndsWithError()
        {
            // An unknown operation still reaches run state C, but with status E rather than the S
            // of the successful plan.
            var executionId = await RunPlanAsync("Do-Something-Unknown;");

            var execution = DB.Executions_GetExecution(executionId);
            Assert.Equal("C", execution.ExecutionRunState_Code);
            Assert.Equal("E", execution.ExecutionStatus_Code);
        }
    }
}
