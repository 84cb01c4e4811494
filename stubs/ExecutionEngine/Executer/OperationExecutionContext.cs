// Stand-in for the OtterScript execution engine (outside library): what an operation gets when the
// executer runs it. See README.md "Stand-ins".
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Variables;

namespace Privobex.ExecutionEngine.Executer
{
    public sealed class OperationExecutionContext
    {
        private readonly Func<string, string> getContext;
        private readonly Action<RuntimeVariableName, RuntimeValue> assign;

        internal OperationExecutionContext(ActionStatement statement, IReadOnlyDictionary<string, RuntimeValue> arguments, IReadOnlyList<RuntimeValue> positionalArguments, ILogger log, IVariableEvaluationContext variables, Func<string, string> getContext, Action<RuntimeVariableName, RuntimeValue> assign, CancellationToken cancellationToken)
        {
            this.Statement = statement;
            this.Arguments = arguments;
            this.PositionalArguments = positionalArguments;
            this.Log = log;
            this.Variables = variables;
            this.getContext = getContext;
            this.assign = assign;
            this.CancellationToken = cancellationToken;
        }

        public ActionStatement Statement { get; }
        /// <summary>Named arguments, evaluated; keys ignore case.</summary>
        public IReadOnlyDictionary<string, RuntimeValue> Arguments { get; }
        /// <summary>Positional arguments, evaluated.</summary>
        public IReadOnlyList<RuntimeValue> PositionalArguments { get; }
        /// <summary>The operation's log: an Error logged here fails the operation (and stops the script).</summary>
        public ILogger Log { get; }
        /// <summary>The variables in scope at the statement.</summary>
        public IVariableEvaluationContext Variables { get; }
        public CancellationToken CancellationToken { get; }

        /// <summary>The current server context (for server ...), or null.</summary>
        public string ServerName => this.GetContext("server");
        /// <summary>The current role context (for role ...), or null.</summary>
        public string RoleName => this.GetContext("role");

        public string GetContext(string contextType) => this.getContext(contextType);

        /// <summary>The named argument as text, or null when it was not given.</summary>
        public string GetArgument(string name) => this.Arguments.TryGetValue(name, out var value) ? value.AsString() : null;

        /// <summary>
        /// Sets the variable that the statement names for this output (Output => $Var); does nothing
        /// when the statement does not capture it.
        /// </summary>
        public void SetOutput(string outputName, RuntimeValue value)
        {
            if (this.Statement.OutArguments.TryGetValue(outputName, out var variable))
                this.assign(variable, value);
        }

        public Task<RuntimeValue> EvaluateAsync(string text) => ProcessedString.Parse(text).EvaluateValueAsync(this.Variables);
    }
}
