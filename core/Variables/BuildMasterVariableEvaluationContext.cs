using System.Collections.Generic;
using System.Linq;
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

        /// <summary>The context of <paramref name="context"/>'s ids with the variables' values.</summary>
        public BuildMasterVariableEvaluationContext(IBuildMasterContext context, IEnumerable<BuildMasterVariable> variables)
            : this(
                context as SimpleBuildMasterContext ?? new SimpleBuildMasterContext(context?.ApplicationGroupId, context?.ApplicationId, context?.DeployableId, context?.ExecutionId, context?.EnvironmentId, context?.ServerId, context?.PromotionId, context?.ServerRoleId, context?.ReleaseId, context?.BuildId, context?.ProjectId),
                variables?.Select(v => new KeyValuePair<RuntimeVariableName, RuntimeValue>(v.Name, v.Value)))
        {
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
