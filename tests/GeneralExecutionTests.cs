using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.ManualExecutions;
using Privobex.BuildMaster.Windows.ServiceApplication;
using Privobex.Serialization;
using Xunit;

namespace Privobex.BuildMaster.Tests
{
    /// <summary>
    /// Manual (general) executions run by the service's execution dispatcher: the work stored with
    /// the execution is run, and the execution ends with the status it logged.
    /// </summary>
    [Collection("Database")]
    public class GeneralExecutionTests
    {
        public GeneralExecutionTests(TestDatabase database)
        {
        }

        [Fact]
        public async Task ImportInfrastructureRunsThroughDispatcher()
        {
            var roleName = "role-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var work = new ImportInfrastructureExecution { InfrastructureJson = PrivobexLib.UTF8Encoding.GetBytes("{\"roles\":[{\"name\":\"" + roleName + "\"}]}") };
            var executionId = DB.Executions_CreateManualExecution("Import Infrastructure", work.SerializeToPersistedObjectXml(), false).Value;

            await DeploymentTests.RunDispatcherAsync(executionId);

            var execution = DB.Executions_GetExecution(executionId);
            Assert.Equal("C", execution.ExecutionRunState_Code);
            Assert.Equal("S", execution.ExecutionStatus_Code);
            Assert.Contains(DB.ServerRoles_GetServerRoles(), r => r.ServerRole_Name == roleName);
        }
    }
}
