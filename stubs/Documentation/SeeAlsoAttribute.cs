// Replacement for the outside Privobex.Documentation library: a related component, linked from a component's documentation.
using System;

namespace Privobex.Documentation
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property, AllowMultiple = true)]
    public sealed class SeeAlsoAttribute : Attribute
    {
        public SeeAlsoAttribute(Type type) => this.Type = type;

        public Type Type { get; }
    }
}
