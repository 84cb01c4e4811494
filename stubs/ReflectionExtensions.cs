// Replacement for the outside Privobex library: reflection helpers the pages call.
using System;
using System.Linq;

namespace Privobex
{
    public static class ReflectionExtensions
    {
        /// <summary>The type implements <paramref name="interfaceType"/> (a generic definition matches any of its constructions).</summary>
        public static bool ImplementsInterface(this Type type, Type interfaceType)
        {
            if (type == null || interfaceType == null)
                return false;
            return type.GetInterfaces().Any(i => i == interfaceType || (interfaceType.IsGenericTypeDefinition && i.IsGenericType && i.GetGenericTypeDefinition() == interfaceType));
        }
    }
}
