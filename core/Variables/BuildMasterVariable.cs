using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data.Tables;
using Privobex.ExecutionEngine;

namespace Privobex.BuildMaster.Variables
{
    /// <summary>
    /// A stored variable: its name with its type (ValueType_Code S scalar, V vector, M map), its
    /// text as entered, its flags and the scope it is defined in.
    /// </summary>
    public sealed class BuildMasterVariable
    {
        public BuildMasterVariable(Data.Tables.Variables data)
            : this(data.Variable_Name, data.ValueType_Code, data.Variable_Value, data.Sensitive_Indicator)
        {
            this.EvaluateVariables = data.EvaluateVariables_Indicator;
            this.Id = data.Variable_Id;
            this.EnvironmentId = data.Environment_Id;
            this.ServerRoleId = data.ServerRole_Id;
            this.ServerId = data.Server_Id;
            this.ApplicationGroupId = data.ApplicationGroup_Id;
            this.ApplicationId = data.Application_Id;
            this.DeployableId = data.Deployable_Id;
        }
        public BuildMasterVariable(ReleaseVariables data)
            : this(data.Variable_Name, data.ValueType_Code, data.Variable_Value, data.Sensitive_Indicator)
        {
            this.ReleaseId = data.Release_Id;
        }
        public BuildMasterVariable(BuildVariables data)
            : this(data.Variable_Name, data.ValueType_Code, data.Variable_Value, data.Sensitive_Indicator)
        {
            this.BuildId = data.Build_Id;
        }
        /// <summary>A variable that a pipeline or one of its stages (<paramref name="scope"/>) stores.</summary>
        public BuildMasterVariable(string name, Infrastructure.VariableValueJsonModel data, BuildMasterVariableScope scope)
            : this(name, data.TypeCode, data.Value == null ? null : PrivobexLib.UTF8Encoding.GetBytes(data.Value), data.Sensitive)
        {
            this.EvaluateVariables = data.EvaluateVariables;
            this.explicitScope = scope;
        }
        /// <summary>A variable that is not stored: its name, its value and the scope it comes from.</summary>
        public BuildMasterVariable(RuntimeVariableName name, RuntimeValue value, BuildMasterVariableScope scope)
        {
            this.Name = name;
            this.value = value;
            this.UnprocessedValue = value.ToString();
            this.explicitScope = scope;
        }
        private BuildMasterVariable(string name, string valueTypeCode, byte[] value, bool sensitive)
        {
            this.Name = new RuntimeVariableName(name, GetValueType(valueTypeCode));
            this.UnprocessedValue = value == null ? string.Empty : PrivobexLib.UTF8Encoding.GetString(value);
            this.Sensitive = sensitive;
        }

        private readonly RuntimeValue value;
        private readonly BuildMasterVariableScope? explicitScope;

        public RuntimeVariableName Name { get; }
        /// <summary>
        /// The value: the one given, else the text as entered, a vector for @(a, b) and a map for
        /// %(k: v, ...) when the variable is of that type.
        /// </summary>
        public RuntimeValue Value => this.value ?? ParseValue(this.UnprocessedValue, this.Name.Type);
        /// <summary>The value's text as it was entered, before any evaluation.</summary>
        public string UnprocessedValue { get; }
        public bool Sensitive { get; }
        public bool EvaluateVariables { get; }

        /// <summary>The stored variable's id; 0 for a release or build variable or one not stored.</summary>
        public int Id { get; }
        public int? EnvironmentId { get; }
        public int? ServerRoleId { get; }
        public int? ServerId { get; }
        public int? ApplicationGroupId { get; }
        public int? ApplicationId { get; }
        public int? DeployableId { get; }
        public int? ReleaseId { get; }
        public int? BuildId { get; }

        /// <summary>The narrowest scope the variable is stored at (Global when none is set).</summary>
        public BuildMasterVariableScope Scope
        {
            get
            {
                if (this.explicitScope != null) return this.explicitScope.Value;
                if (this.BuildId != null) return BuildMasterVariableScope.Build;
                if (this.ReleaseId != null) return BuildMasterVariableScope.Release;
                if (this.ServerId != null) return BuildMasterVariableScope.Server;
                if (this.ServerRoleId != null) return BuildMasterVariableScope.ServerRole;
                if (this.EnvironmentId != null) return BuildMasterVariableScope.Environment;
                if (this.DeployableId != null) return BuildMasterVariableScope.Deployable;
                if (this.ApplicationId != null) return BuildMasterVariableScope.Application;
                if (this.ApplicationGroupId != null) return BuildMasterVariableScope.ApplicationGroup;
                return this.Id != 0 ? BuildMasterVariableScope.Global : BuildMasterVariableScope.Default;
            }
        }

        /// <summary>True when more than one scope id is set (e.g. an environment and an application).</summary>
        public bool HasMultipleScopes => new[] { this.ServerId, this.ServerRoleId, this.EnvironmentId, this.DeployableId, this.ApplicationId, this.ApplicationGroupId, this.ReleaseId, this.BuildId }.Count(i => i != null) > 1;

        /// <summary>
        /// The variables that apply in <paramref name="context"/>: each stored variable whose scope
        /// ids are all either unset or the context's, the release's and the build's variables when
        /// the context has them, and the extra variables given (template defaults, pipeline and
        /// stage variables), by name, the narrower scope first.
        /// </summary>
        public static IEnumerable<BuildMasterVariable> GetVariablesAccessibleFromScope(IBuildMasterContext context, IEnumerable<BuildMasterVariable> releaseTemplateVariables = null, IEnumerable<BuildMasterVariable> pipelineVariables = null, IEnumerable<BuildMasterVariable> pipelineStageVariables = null)
        {
            bool applies(int? variableScope, int? contextScope) => variableScope == null || variableScope == contextScope;

            var result = Data.DB.Variables_GetVariables()
                .Where(v => applies(v.Environment_Id, context.EnvironmentId) && applies(v.ServerRole_Id, context.ServerRoleId) && applies(v.Server_Id, context.ServerId)
                    && applies(v.ApplicationGroup_Id, context.ApplicationGroupId) && applies(v.Application_Id, context.ApplicationId) && applies(v.Deployable_Id, context.DeployableId))
                .Select(v => new BuildMasterVariable(v))
                .ToList();
            if (context.ReleaseId != null)
                result.AddRange(Data.DB.Variables_GetReleaseVariables(context.ReleaseId.Value).Select(v => new BuildMasterVariable(v)));
            if (context.BuildId != null)
                result.AddRange(Data.DB.Variables_GetBuildVariables(context.BuildId.Value).Select(v => new BuildMasterVariable(v)));
            foreach (var extra in new[] { pipelineStageVariables, pipelineVariables, releaseTemplateVariables })
            {
                if (extra != null)
                    result.AddRange(extra);
            }

            return result
                .OrderBy(v => v.Name.Name, System.StringComparer.OrdinalIgnoreCase)
                .ThenByDescending(v => v.Scope)
                .ToList();
        }

        private static RuntimeValue ParseValue(string text, RuntimeValueType type)
        {
            var trimmed = text?.Trim() ?? string.Empty;
            if (type == RuntimeValueType.Vector && trimmed.StartsWith("@(") && trimmed.EndsWith(")"))
                return new RuntimeValue(SplitList(trimmed.Substring(2, trimmed.Length - 3)).Select(i => new RuntimeValue(i)).ToList());
            if (type == RuntimeValueType.Map && trimmed.StartsWith("%(") && trimmed.EndsWith(")"))
            {
                var map = new Dictionary<string, RuntimeValue>(System.StringComparer.OrdinalIgnoreCase);
                foreach (var pair in SplitList(trimmed.Substring(2, trimmed.Length - 3)))
                {
                    var colon = pair.IndexOf(':');
                    if (colon > 0)
                        map[pair.Substring(0, colon).Trim()] = new RuntimeValue(pair.Substring(colon + 1).Trim());
                }
                return new RuntimeValue(map);
            }
            return new RuntimeValue(text ?? string.Empty);
        }

        private static IEnumerable<string> SplitList(string items) => items.Split(',').Select(i => i.Trim()).Where(i => i.Length > 0);

        /// <summary>The type of a ValueType_Code: V vector, M map, anything else scalar.</summary>
        public static RuntimeValueType GetValueType(string valueTypeCode)
        {
            switch (valueTypeCode)
            {
                case "V": return RuntimeValueType.Vector;
                case "M": return RuntimeValueType.Map;
                default: return RuntimeValueType.Scalar;
            }
        }
    }
}
