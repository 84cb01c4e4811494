using System.Threading;

namespace Privobex.Extensibility.VariableFunctions
{
    /// <summary>Where a variable function is evaluated: the ids of its scope that apply, else null.</summary>
    public interface IVariableFunctionContext
    {
        int? ProjectId { get; }
        int? EnvironmentId { get; }
        int? ServerId { get; }
        int? ServerRoleId { get; }
        int? ExecutionId { get; }
        CancellationToken CancellationToken { get; }
    }
}
