// Replacement for the outside Privobex.Extensibility library: a variable function that takes any number
// of further arguments.
using System;

namespace Privobex.Extensibility.VariableFunctions
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class VariadicVariableFunctionAttribute : Attribute
    {
    }
}
