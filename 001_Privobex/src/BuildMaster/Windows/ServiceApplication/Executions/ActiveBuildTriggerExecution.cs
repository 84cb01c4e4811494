/*
 * Builds the runnable form of a build trigger execution: CreateAsync pairs the execution record
 * with its parsed script, and the base class runs that script with the variables supplied here.
 * The script sees the trigger's application group, application and execution id, plus an empty map
 * named BuildTriggerVariables.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Variables;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Variables;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions
{
    /// <summary>
    /// Runs the script of a repository monitor or webhook that fired.
    /// </summary>
    internal sealed class ActiveBuildTriggerExecution : ActiveScriptExecution
    {
        private readonly BuildTriggerExecutions_Extended execution;

        /// <summary>
        /// Private, so CreateAsync is the only way to build one; the base constructor throws when
        /// script is null.
        /// </summary>
        private ActiveBuildTriggerExecution(BuildTriggerExecutions_Extended execution, ScopedStatementBlock script)
            : base(execution.Execution_Id, script)
        {
            this.execution = execution;
        }

        /// <summary>
        /// Falls back to the webhook name when no repository monitor name is set.
        /// </summary>
        public override string Description => $"Build trigger execution ({this.execution.Execution_Id}) of {this.execution.RepositoryMonitor_Name ?? this.execution.Webhook_Name}";

        /// <summary>
        /// A new context is built on each read; ActiveScriptExecution reads it once, when the
        /// script starts.
        /// </summary>
        protected override IVariableEvaluationContext Variables => new BuildMasterVariableEvaluationContext(
            new SimpleBuildMasterContext(this.execution.ApplicationGroup_Id, this.execution.Application_Id, null, this.execution.Execution_Id, null, null, null, null, null, null),
            new[] { new KeyValuePair<RuntimeVariableName, RuntimeValue>(new RuntimeVariableName("BuildTriggerVariables", RuntimeValueType.Map), new RuntimeValue(new Dictionary<string, RuntimeValue>())) });

        /// <summary>
        /// Nothing is loaded here, so the returned task is already complete.
        /// </summary>
        public static Task<ActiveBuildTriggerExecution> CreateAsync(BuildTriggerExecutions_Extended execution, ScopedStatementBlock script) =>
            Task.FromResult(new ActiveBuildTriggerExecution(execution, script));
    }
}
