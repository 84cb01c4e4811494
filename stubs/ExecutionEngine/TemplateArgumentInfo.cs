// Stand-in for the OtterScript execution engine (outside library): a parameter of a module
// (named template). See README.md "Stand-ins".
namespace Privobex.ExecutionEngine
{
    public sealed class TemplateArgumentInfo
    {
        public TemplateArgumentInfo(string name, string defaultValue = null, bool isOutput = false)
        {
            this.Name = name;
            this.DefaultValue = defaultValue;
            this.IsOutput = isOutput;
        }

        /// <summary>The parameter's variable name with its sigil ($Name).</summary>
        public string Name { get; }
        /// <summary>The value used when a call gives none; null when the parameter is required.</summary>
        public string DefaultValue { get; }
        /// <summary>An out parameter: the module sets it for the caller.</summary>
        public bool IsOutput { get; }
    }
}
