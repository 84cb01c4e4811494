using System.Text;
using Newtonsoft.Json;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Infrastructure
{
    /// <summary>A variable's value as JSON documents (pipelines, the JSON variable editors) carry it.</summary>
    public readonly struct VariableValueJsonModel
    {
        [JsonConstructor]
        public VariableValueJsonModel(string value, bool sensitive, bool evaluateVariables = false, string typeCode = null)
        {
            this.Value = value;
            this.Sensitive = sensitive;
            this.EvaluateVariables = evaluateVariables;
            this.TypeCode = !string.IsNullOrEmpty(typeCode) ? typeCode : value?.TrimStart().StartsWith("@(") == true ? "V" : value?.TrimStart().StartsWith("%(") == true ? "M" : "S";
        }
        public VariableValueJsonModel(Data.Tables.Variables variable)
            : this(Decode(variable?.Variable_Value), variable?.Sensitive_Indicator ?? false, variable?.EvaluateVariables_Indicator ?? false, variable?.ValueType_Code)
        {
        }
        public VariableValueJsonModel(ReleaseVariables variable)
            : this(Decode(variable?.Variable_Value), variable?.Sensitive_Indicator ?? false, false, variable?.ValueType_Code)
        {
        }
        public VariableValueJsonModel(BuildVariables variable)
            : this(Decode(variable?.Variable_Value), variable?.Sensitive_Indicator ?? false, false, variable?.ValueType_Code)
        {
        }

        public string Value { get; }
        /// <summary>The value is hidden from casual viewing.</summary>
        public bool Sensitive { get; }
        /// <summary>Variables in the value are evaluated when it is used.</summary>
        public bool EvaluateVariables { get; }
        /// <summary>S scalar, V vector, M map; from the value (@(...) a vector, %(...) a map) when not given.</summary>
        public string TypeCode { get; }

        private static string Decode(byte[] value) => value == null ? null : Encoding.UTF8.GetString(value);
    }
}
