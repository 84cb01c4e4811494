using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Pipelines;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Variables;

namespace Privobex.BuildMaster.Variables
{
    /// <summary>
    /// Variable values for a script or string evaluated in a BuildMaster context: the variables
    /// given, then the built-in ones of the context ($ApplicationId, $ReleaseId, $BuildId,
    /// $ExecutionId, $EnvironmentId), then the stored variables that apply in the context (build,
    /// release, the pipeline stage's and the pipeline's when given, then the configuration variables of
    /// the narrowest scope; a script running for a server sees that server's too).
    /// </summary>
    public sealed class BuildMasterVariableEvaluationContext : IServerVariableEvaluationContext
    {
        private readonly Dictionary<RuntimeVariableName, RuntimeValue> variables = new Dictionary<RuntimeVariableName, RuntimeValue>();
        private readonly ConcurrentDictionary<string, Lazy<List<BuildMasterVariable>>> stored = new ConcurrentDictionary<string, Lazy<List<BuildMasterVariable>>>(StringComparer.OrdinalIgnoreCase);
        private readonly IEnumerable<BuildMasterVariable> pipelineVariables, pipelineStageVariables;

        public BuildMasterVariableEvaluationContext(SimpleBuildMasterContext context, IEnumerable<KeyValuePair<RuntimeVariableName, RuntimeValue>> variables, IEnumerable<BuildMasterVariable> pipelineVariables = null, IEnumerable<BuildMasterVariable> pipelineStageVariables = null)
        {
            this.Context = context;
            this.pipelineVariables = pipelineVariables;
            this.pipelineStageVariables = pipelineStageVariables;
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

        /// <summary>
        /// The variables of the execution's application, environment, release and build, with the
        /// values given to it first and the variables of its pipeline and stage when it has them.
        /// </summary>
        public static BuildMasterVariableEvaluationContext ForExecution(Executions_Extended execution, IEnumerable<(string Name, string Value)> given = null, Pipeline pipeline = null, PipelineStage stage = null) => new BuildMasterVariableEvaluationContext(
            new SimpleBuildMasterContext(execution.ApplicationGroup_Id, execution.Application_Id, null, execution.Execution_Id, execution.Environment_Id, null, null, null, execution.Release_Id, execution.Build_Id),
            given?.Select(v => new KeyValuePair<RuntimeVariableName, RuntimeValue>(new RuntimeVariableName(v.Name, RuntimeValueType.Scalar), v.Value ?? string.Empty)),
            pipeline?.Variables.Select(v => new BuildMasterVariable(v.Key, v.Value, BuildMasterVariableScope.Pipeline)),
            stage?.Variables.Select(v => new BuildMasterVariable(v.Key, v.Value, BuildMasterVariableScope.PipelineStage)));

        public SimpleBuildMasterContext Context { get; }

        public Task<RuntimeValue> TryGetVariableValueAsync(RuntimeVariableName variableName) => this.TryGetVariableValueAsync(variableName, null);

        public Task<RuntimeValue> TryGetVariableValueAsync(RuntimeVariableName variableName, string serverName)
        {
            if (this.variables.TryGetValue(variableName, out var value))
                return Task.FromResult(value);

            if (this.Context == null)
                return Task.FromResult<RuntimeValue>(null);

            if (variableName.Type == RuntimeValueType.Scalar)
            {
                var id = GetBuiltInId(variableName.Name);
                if (id != null)
                    return Task.FromResult<RuntimeValue>(id.Value.ToString());
            }

            var stored = this.stored.GetOrAdd(serverName ?? string.Empty, name => new Lazy<List<BuildMasterVariable>>(() => BuildMasterVariable.GetVariablesAccessibleFromScope(this.WithServer(name), null, this.pipelineVariables, this.pipelineStageVariables).ToList()));
            return Task.FromResult(stored.Value.FirstOrDefault(v => v.Name.Equals(variableName))?.Value);
        }

        /// <summary>The context, for the named server when one is given.</summary>
        private SimpleBuildMasterContext WithServer(string serverName)
        {
            var c = this.Context;
            if (string.IsNullOrEmpty(serverName))
                return c;
            return new SimpleBuildMasterContext(c.ApplicationGroupId, c.ApplicationId, c.DeployableId, c.ExecutionId, c.EnvironmentId, Data.DB.Servers_GetServerByName(serverName)?.Server_Id, c.PromotionId, c.ServerRoleId, c.ReleaseId, c.BuildId, c.ProjectId);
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
