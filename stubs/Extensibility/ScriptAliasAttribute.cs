// Replacement for the outside Privobex.Extensibility library: a name by which OtterScript refers to an
// extension component (an operation, a function, a kind of credentials...).
using System;

namespace Privobex.Extensibility
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public sealed class ScriptAliasAttribute : Attribute
    {
        public ScriptAliasAttribute(string alias) => this.Alias = alias;

        public string Alias { get; }
    }
}
