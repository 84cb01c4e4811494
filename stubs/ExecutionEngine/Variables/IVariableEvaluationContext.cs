// Stand-in for the OtterScript execution engine (outside library): where a processed string finds the
// values of its variables. See README.md "Stand-ins".
using System.Threading.Tasks;

namespace Privobex.ExecutionEngine.Variables
{
    /// <summary>
    /// Supplies variable values to <see cref="ProcessedString.EvaluateValueAsync"/> and to the executer
    /// (which asks its own scopes first, then the context it was given).
    /// </summary>
    public interface IVariableEvaluationContext
    {
        /// <summary>
        /// Returns the variable's value, or null when this context does not define it.
        /// </summary>
        Task<RuntimeValue> TryGetVariableValueAsync(RuntimeVariableName variableName);
    }

    /// <summary>
    /// A context whose values may depend on the server a script runs for: inside for server (or a
    /// server context) the executer asks it with that server's name.
    /// </summary>
    public interface IServerVariableEvaluationContext : IVariableEvaluationContext
    {
        Task<RuntimeValue> TryGetVariableValueAsync(RuntimeVariableName variableName, string serverName);
    }
}
