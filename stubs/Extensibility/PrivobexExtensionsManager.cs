// Replacement for the outside Privobex.Extensibility library: finds the types of extension components
// by the names the pages store ("Full.Type.Name,AssemblyName").
using System;
using System.Linq;

namespace Privobex.Extensibility
{
    public static class PrivobexExtensionsManager
    {
        /// <summary>
        /// The type <paramref name="typeNameAndAssembly"/> names, looked up in every loaded assembly
        /// (extension assemblies included) when the runtime can't resolve it; throws when none has it.
        /// </summary>
        public static Type GetPossiblyExtensibleType(string typeNameAndAssembly)
        {
            if (string.IsNullOrWhiteSpace(typeNameAndAssembly))
                throw new ArgumentNullException(nameof(typeNameAndAssembly));

            var type = Type.GetType(typeNameAndAssembly, false);
            if (type != null)
                return type;

            var parts = typeNameAndAssembly.Split(new[] { ',' }, 2);
            var typeName = parts[0].Trim();
            var assemblyName = parts.Length > 1 ? parts[1].Trim() : null;
            type = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => assemblyName == null || string.Equals(a.GetName().Name, assemblyName, StringComparison.OrdinalIgnoreCase))
                .Select(a => a.GetType(typeName, false))
                .FirstOrDefault(t => t != null);

            return type ?? throw new InvalidOperationException($"Type {typeNameAndAssembly} was not found.");
        }
    }
}
