// Replacement for the outside Privobex.Extensibility library: a parameter of a variable function, by position.
using System;

namespace Privobex.Extensibility.VariableFunctions
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class VariableFunctionParameterAttribute : Attribute
    {
        public VariableFunctionParameterAttribute(int index) => this.Index = index;

        public int Index { get; }
        public bool Optional { get; set; }
    }
}
