// Replacement for the outside Privobex library's reflection helpers: the members the project calls.
using System;

namespace Privobex
{
    public static class AhReflection
    {
        /// <summary>The type's attribute of type <typeparamref name="TAttribute"/> (inherited ones too), or null.</summary>
        public static TAttribute GetCustomAttribute<TAttribute>(Type type) where TAttribute : Attribute
        {
            return type == null ? null : (TAttribute)Attribute.GetCustomAttribute(type, typeof(TAttribute), true);
        }
    }
}
