// Replacement for the outside Privobex.Serialization library: marks a property that is kept when the
// object is persisted (persisted object XML).
using System;

namespace Privobex.Serialization
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class PersistentAttribute : Attribute
    {
    }
}
