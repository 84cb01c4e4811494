// Replacement for the outside Privobex library: marks a class that is left out of generated reference
// documentation and lists.
using System;

namespace Privobex
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    public sealed class UndisclosedAttribute : Attribute
    {
    }
}
