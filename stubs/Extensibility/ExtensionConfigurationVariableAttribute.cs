// Replacement for the outside Privobex.Extensibility library: how an extension assembly declares a
// configuration variable that administrators may set (globally or at a scope).
using System;
using Privobex.Extensibility.VariableFunctions;

namespace Privobex.Extensibility
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExtensionConfigurationVariableAttribute : Attribute
    {
        public ExtensionConfigurationVariableAttribute(string name)
        {
            this.Name = name;
        }

        public string Name { get; }
        public string Description { get; set; }
        public string DefaultValue { get; set; }
        public bool Required { get; set; }
        public ExpectedValueDataType Type { get; set; }
        /// <summary>An <see cref="ISuggestionProvider"/> type with a parameterless constructor, or null.</summary>
        public Type SuggestionProvider { get; set; }
    }
}
