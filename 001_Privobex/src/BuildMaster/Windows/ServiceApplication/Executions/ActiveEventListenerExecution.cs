/*
 * Wraps an event listener execution and its parsed plan for the script base class, which runs it;
 * CreateAsync builds it without loading anything.
 */
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;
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

        /// <summary>
        /// Only the execution itself is passed, so ForExecution gets no given values, pipeline or
        /// stage.
        /// </summary>
        protected override IVariableEvaluationContext Variables => GetVariables(this.execution);

        public static Task<ActiveEventListenerExecution> CreateAsync(EventListenerExecutions_Extended execution, ScopedStatementBlock script) =>
            Task.FromResult(new ActiveEventListenerExecution(execution, script));
    }
}
