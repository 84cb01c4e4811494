using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Execution;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Variables;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;
using Privobex.ExecutionEngine.Variables;
using Privobex.Extensibility.Operations;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions
{
    /// <summary>
    /// An execution that runs an OtterScript block on the engine's executer, logging into the
    /// execution's log and ending with the executer's status. Operations are those of the
    /// installed extensions (see ExtensionsManager); the executer fails a statement naming none.
    /// </summary>
    internal abstract class ActiveScriptExecution : ActiveLoggedExecution
    {
        private readonly ScopedStatementBlock script;
        private volatile ExecuterThread executer;

        protected ActiveScriptExecution(int executionId, ScopedStatementBlock script)
            : base(executionId)
        {
            this.script = script ?? throw new ArgumentNullException(nameof(script));
        }

        /// <summary>
        /// The variables the script sees besides its own; none by default.
        /// </summary>
        protected virtual IVariableEvaluationContext Variables => null;

        /// <summary>See <see cref="BuildMasterVariableEvaluationContext.ForExecution"/>.</summary>
        protected static IVariableEvaluationContext GetVariables(Executions_Extended execution, IEnumerable<(string Name, string Value)> given = null, Pipeline pipeline = null, PipelineStage stage = null) =>
            BuildMasterVariableEvaluationContext.ForExecution(execution, given, pipeline, stage);

        public override ActiveExecutionStatus GetStatus()
        {
            var thread = this.executer;
            return new ActiveExecutionStatus(thread == null ? null : GetOperationStatus(thread.GetStatus()));
        }

        protected override async Task<string> RunAsync(ILogger logger, CancellationToken cancellationToken)
        {
            this.executer = new ExecuterThread(this.script, logger, ExtensionsManager.CreateOperation, this.Variables);
            var result = await this.executer.ExecuteAsync(cancellationToken).ConfigureAwait(false);
            return result == ExecuterStatus.Error ? ExecutionStatus.Error
                : result == ExecuterStatus.Warning ? ExecutionStatus.Warning
                : ExecutionStatus.Normal;
        }
    }
}
