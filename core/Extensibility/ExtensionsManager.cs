using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Privobex.BuildMaster.Extensibility
{
    /// <summary>
    /// The installed extensions and the components (classes of the SDK's extensible base classes)
    /// they and BuildMaster itself provide. No extension packages are installed in this build, so the
    /// extension list is empty and components come from BuildMaster's own assemblies.
    /// </summary>
    public static class ExtensionsManager
    {
        private static volatile IReadOnlyList<PrivobexExtension> extensions = new PrivobexExtension[0];

        public static string ExtensionsPath { get; private set; }
        public static string CommonCachePath { get; private set; }
        public static string BuiltInExtensionsPath { get; private set; }

        public static void SetEnvironmentConfiguration(string extensionsPath, string commonCachePath, string builtInExtensionsPath)
        {
            ExtensionsPath = extensionsPath;
            CommonCachePath = commonCachePath;
            BuiltInExtensionsPath = builtInExtensionsPath;
            extensions = new PrivobexExtension[0];
        }
        /// <summary>
        /// Completes when the extensions are loaded (at once: none are installed).
        /// </summary>
        public static Task WaitForInitializationAsync() => Task.CompletedTask;

        public static IReadOnlyList<PrivobexExtension> GetExtensions() => extensions;

        /// <summary>
        /// The public, creatable classes deriving from <typeparamref name="TBase"/> in BuildMaster's
        /// assemblies and in the installed extensions.
        /// </summary>
        public static IEnumerable<ExtensionComponent> GetComponentsByBaseClass<TBase>(bool includeHidden = false) where TBase : class
        {
            var assemblies = new[] { typeof(TBase).Assembly, typeof(ExtensionsManager).Assembly }
                .Concat(AppDomain.CurrentDomain.GetAssemblies().Where(a => a.GetName().Name.StartsWith("Privobex.BuildMaster", StringComparison.OrdinalIgnoreCase)))
                .Distinct()
                .Select(a => (assembly: a, extension: (PrivobexExtension)null))
                .Concat(GetExtensions().Where(e => e.Assembly != null).Select(e => (assembly: e.Assembly, extension: e)));

            return assemblies
                .SelectMany(a => GetTypes(a.assembly).Where(t => typeof(TBase).IsAssignableFrom(t) && t != typeof(TBase) && t.IsPublic && !t.IsAbstract && !t.IsInterface && t.GetConstructor(Type.EmptyTypes) != null)
                    .Select(t => new ExtensionComponent(t, typeof(TBase), a.extension)))
                .Where(c => includeHidden || !c.Hidden)
                .GroupBy(c => c.ComponentType)
                .Select(g => g.First())
                .ToList();
        }

        /// <summary>
        /// The operation class an installed extension provides for a script name such as
        /// Namespace::Name, or null when none does.
        /// </summary>
        public static Type TryGetOperation(string @namespace, string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;

            foreach (var extension in GetExtensions().Where(e => e.Assembly != null))
            {
                if (!string.IsNullOrEmpty(@namespace) && !string.Equals(@namespace, extension.ScriptNamespace ?? extension.Name, StringComparison.OrdinalIgnoreCase))
                    continue;

                var type = GetTypes(extension.Assembly).FirstOrDefault(t => !t.IsAbstract && DerivesFrom(t, "Privobex.Extensibility.Operations.Operation") && GetScriptAliases(t).Contains(name, StringComparer.OrdinalIgnoreCase));
                if (type != null)
                    return type;
            }

            return null;
        }

        private static IEnumerable<Type> GetTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null);
            }
        }
        private static bool DerivesFrom(Type type, string baseTypeName)
        {
            for (var t = type.BaseType; t != null; t = t.BaseType)
            {
                if (t.FullName == baseTypeName)
                    return true;
            }
            return false;
        }
        private static IEnumerable<string> GetScriptAliases(Type type)
        {
            return type.GetCustomAttributes(false)
                .Where(a => a.GetType().Name == "ScriptAliasAttribute")
                .Select(a => a.GetType().GetProperty("Alias")?.GetValue(a) as string)
                .Where(a => a != null);
        }
    }

    /// <summary>
    /// An extension package found in the extensions folder.
    /// </summary>
    public sealed class PrivobexExtension
    {
        public PrivobexExtension(string name, string path, Assembly assembly, ExtensionLoadResult loadResult)
        {
            this.Name = name;
            this.Path = path;
            this.Assembly = assembly;
            this.LoadResult = loadResult;
        }

        public string Name { get; }
        public string Path { get; }
        public Assembly Assembly { get; }
        public ExtensionLoadResult LoadResult { get; }
        public Version Version => this.LoadResult?.Version ?? this.Assembly?.GetName().Version;
        public string Description => this.Assembly?.GetCustomAttribute<AssemblyDescriptionAttribute>()?.Description;
        public string IconUrl => null;
        public string ScriptNamespace => this.Name;
        public IEnumerable<ExtensionComponent> AllComponents => new ExtensionComponent[0];
    }

    public sealed class ExtensionLoadResult
    {
        public ExtensionLoadResult(bool loaded, Version version, IEnumerable<Exception> loadExceptions = null)
        {
            this.Loaded = loaded;
            this.Version = version;
            this.LoadExceptions = loadExceptions?.ToList() ?? new List<Exception>();
        }

        public bool Loaded { get; }
        public Version Version { get; }
        public IReadOnlyList<Exception> LoadExceptions { get; }
    }

    /// <summary>
    /// A class that extends one of the SDK's base classes.
    /// </summary>
    public sealed class ExtensionComponent
    {
        public ExtensionComponent(Type componentType, Type componentBaseType, PrivobexExtension extension)
        {
            this.ComponentType = componentType;
            this.ComponentBaseType = componentBaseType;
            this.Extension = extension;
            this.Name = componentType.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? componentType.Name;
            this.Description = componentType.GetCustomAttribute<DescriptionAttribute>()?.Description;
            this.Hidden = componentType.GetCustomAttribute<BrowsableAttribute>()?.Browsable == false;
        }

        public Type ComponentType { get; }
        public Type ComponentBaseType { get; }
        public PrivobexExtension Extension { get; }
        public string Name { get; }
        public string Description { get; }
        public bool Hidden { get; }
        public string ComponentTypeNameAndAssembly => this.ComponentType.FullName + "," + this.ComponentType.Assembly.GetName().Name;
    }
}
