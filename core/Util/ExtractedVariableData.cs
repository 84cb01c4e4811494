using Privobex.ExecutionEngine;

namespace Privobex.BuildMaster.Util
{
    /// <summary>A variable as entered: its name and type, the type's code (S, V, M) and its value as UTF-8.</summary>
    public sealed class ExtractedVariableData
    {
        public ExtractedVariableData(RuntimeVariableName name, byte[] value)
        {
            this.Name = name;
            this.Value = value;
        }

        public RuntimeVariableName Name { get; }
        public byte[] Value { get; }
        public string VariableTypeCode => this.Name.Type == RuntimeValueType.Vector ? "V" : this.Name.Type == RuntimeValueType.Map ? "M" : "S";
    }
}
