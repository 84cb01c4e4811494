using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.BuildMaster.Extensibility;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Variables;

namespace Privobex.BuildMaster.Variables
{
    /// <summary>
    /// Variable values for a script or string evaluated in a BuildMaster context: the variables
    /// given, then the built-in ones of the context ($ApplicationId, $ReleaseId, $BuildId,
    /// $ExecutionId, $EnvironmentId).
    /// </summary>
    public sealed class BuildMasterVariableEvaluationContext : IVariableEvaluationContext
    {
        private readonly Dictionary<RuntimeVariableName, RuntimeValue> variables = new Dictionary<RuntimeVariableName, RuntimeValue>();

        public BuildMasterVariableEvaluationContext(SimpleBuildMasterContext context, IEnumerable<KeyValuePair<RuntimeVariableName, RuntimeValue>> variables)
        {
            this.Context = context;
            if (variables != null)
            {
                foreach (var v in variables)
                    this.variables[v.Key] = v.Value;
            }
        }

        public SimpleBuildMasterContext Context { get; }

        public Task<RuntimeValue> TryGetVariableValueAsync(RuntimeVariableName variableName)
        {
            if (this.variables.TryGetValue(variableName, out var value))
                return Task.FromResult(value);

            if (variableName.Type == RuntimeValueType.Scalar && this.Context != null)
            {
                var id = GetBuiltInId(variableName.Name);
                if (id != null)
                    return Task.FromResult<RuntimeValue>(id.Value.ToString());
            }

            return Task.FromResult<RuntimeValue>(null);
        }

        private int? GetBuiltInId(string name)
        {
            switch (name.ToLowerInvariant())
            {
                case "applicationid": return this.Context.ApplicationId;
                case "releaseid": return this.Context.ReleaseId;
                case "buildid": return this.Context.BuildId;
                case "executionid": return this.Context.ExecutionId;
                case "environmentid": return this.Context.EnvironmentId;
                default: return null;
            }
        }
    }
}
