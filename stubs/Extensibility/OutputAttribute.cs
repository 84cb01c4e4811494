// Replacement for the outside Privobex.Extensibility library: marks an operation property that the
// operation sets (Property => $Variable).
using System;

namespace Privobex.Extensibility
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class OutputAttribute : Attribute
    {
    }
}
