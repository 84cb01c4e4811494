// Replacement for the outside Privobex.Extensibility library: marks a component property that must be given.
using System;

namespace Privobex.Extensibility
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class RequiredAttribute : Attribute
    {
    }
}
