// Replacement for the outside Privobex.Extensibility library: marks an operation property whose value
// is taken as written, without expanding the variables in it.
using System;

namespace Privobex.Extensibility
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class DisableVariableExpansionAttribute : Attribute
    {
    }
}
