using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data
{
    partial class DB
    {
        public static DatabaseChangeScriptExecutions_Extended DatabaseChangeScripts_GetExecution(int executionId) => Context.Default.DatabaseChangeScripts_GetExecution(executionId);

        partial class Context
        {
            public DatabaseChangeScriptExecutions_Extended DatabaseChangeScripts_GetExecution(int executionId) => this.QueryFirst<DatabaseChangeScriptExecutions_Extended>(
                "SELECT x.*, d.Database_Name, d.Script_Name, d.Script_Text FROM Executions_Extended x JOIN DatabaseChangeScriptExecutions d ON d.Execution_Id = x.Execution_Id WHERE x.Execution_Id = @executionId",
                new { executionId });
        }
    }
}
