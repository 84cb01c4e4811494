// Replacement for the outside Privobex.Extensibility library: the OtterScript namespace of a
// component (Namespace::Alias), set on the component or on its assembly.
using System;
using System.Reflection;

namespace Privobex.Extensibility
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly)]
    public sealed class ScriptNamespaceAttribute : Attribute
    {
        public ScriptNamespaceAttribute(string @namespace) => this.Namespace = @namespace;

        public string Namespace { get; }

        /// <summary>
        /// The namespace of the component type: its own attribute, else its assembly's; else (when
        /// <paramref name="nullIfNotSpecified"/> is false) the assembly's name.
        /// </summary>
        public static string GetScriptNamespace(Type type, bool nullIfNotSpecified = false)
        {
            if (type == null)
                throw new ArgumentNullException(nameof(type));

            return type.GetCustomAttribute<ScriptNamespaceAttribute>()?.Namespace
                ?? type.Assembly.GetCustomAttribute<ScriptNamespaceAttribute>()?.Namespace
                ?? (nullIfNotSpecified ? null : type.Assembly.GetName().Name);
        }
    }
}
