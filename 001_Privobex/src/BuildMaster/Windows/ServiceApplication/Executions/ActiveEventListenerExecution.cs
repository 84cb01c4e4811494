using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Variables;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Variables;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions
{
    /// <summary>
    /// Runs the plan of an event listener for one occurrence of its event.
    /// </summary>
    internal sealed class ActiveEventListenerExecution : ActiveScriptExecution
    {
        private readonly EventListenerExecutions_Extended execution;

        private ActiveEventListenerExecution(EventListenerExecutions_Extended execution, ScopedStatementBlock script)
            : base(execution.Execution_Id, script)
        {
            this.execution = execution;
        }

        public override string Description => $"Event listener execution ({this.execution.Execution_Id})";

        protected override IVariableEvaluationContext Variables => new BuildMasterVariableEvaluationContext(
            new SimpleBuildMasterContext(this.execution.ApplicationGroup_Id, this.execution.Application_Id, null, this.execution.Execution_Id, this.execution.Environment_Id, null, null, null, this.execution.Release_Id, this.execution.Build_Id), null);

        public static Task<ActiveEventListenerExecution> CreateAsync(EventListenerExecutions_Extended execution, ScopedStatementBlock script) =>
            Task.FromResult(new ActiveEventListenerExecution(execution, script));
    }
}
