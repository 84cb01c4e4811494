using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Privobex.Extensibility;

namespace Privobex.BuildMaster.Extensibility
{
    /// <summary>
    /// The installed extensions and the components (classes of the SDK's extensible base classes)
    /// they and BuildMaster itself provide. An extension is a universal package (a .upack zip file:
    /// upack.json with its name and version, and its assemblies under package/) in the built-in or the
    /// extensions folder; its assemblies are unpacked into the common cache folder and loaded from
    /// there. BuildMaster's own components are listed as the extension named <see cref="BuiltInExtensionName"/>.
    /// </summary>
    public static class ExtensionsManager
    {
        public const string BuiltInExtensionName = "Privobex.BuildMaster";

        private static volatile IReadOnlyList<PrivobexExtension> extensions = new[] { PrivobexExtension.BuiltIn };

        public static string ExtensionsPath { get; private set; }
        public static string CommonCachePath { get; private set; }
        public static string BuiltInExtensionsPath { get; private set; }

        /// <summary>
        /// Loads the extension packages of the two folders (one of the extensions folder replaces a
        /// built-in one of the same name); a package that can't be loaded is listed with the reason.
        /// </summary>
        public static void SetEnvironmentConfiguration(string extensionsPath, string commonCachePath, string builtInExtensionsPath)
        {
            ExtensionsPath = extensionsPath;
            CommonCachePath = commonCachePath;
            BuiltInExtensionsPath = builtInExtensionsPath;

            var packages = new[] { builtInExtensionsPath, extensionsPath }
                .Where(p => !string.IsNullOrEmpty(p) && Directory.Exists(p))
                .SelectMany(p => Directory.GetFiles(p, "*.upack").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                .Select(LoadPackage)
                .GroupBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.Last());

            extensions = new[] { PrivobexExtension.BuiltIn }.Concat(packages).ToList();
        }
        /// <summary>
        /// Completes when the extensions are loaded (at once: they are loaded when the folders are set).
        /// </summary>
        public static Task WaitForInitializationAsync() => Task.CompletedTask;

        public static IReadOnlyList<PrivobexExtension> GetExtensions() => extensions;

        /// <summary>
        /// The public, creatable classes deriving from <typeparamref name="TBase"/> in BuildMaster's
        /// assemblies and in the installed extensions.
        /// </summary>
        public static IEnumerable<ExtensionComponent> GetComponentsByBaseClass<TBase>(bool includeHidden = false) where TBase : class
        {
            return GetExtensions()
                .SelectMany(e => e.GetAssemblies().SelectMany(GetTypes).Where(t => typeof(TBase).IsAssignableFrom(t) && t != typeof(TBase) && IsComponentType(t))
                    .Select(t => new ExtensionComponent(t, typeof(TBase), e == PrivobexExtension.BuiltIn ? null : e)))
                .Where(c => includeHidden || !c.Hidden)
                .GroupBy(c => c.ComponentType)
                .Select(g => g.First())
                .ToList();
        }

        /// <summary>
        /// The extension in the package file: its name and version from upack.json (else the file's
        /// name), its assembly (the one named as the package, else the first) loaded from the cache folder.
        /// </summary>
        private static PrivobexExtension LoadPackage(string path)
        {
            var name = Path.GetFileNameWithoutExtension(path);
            Version version = null;
            string description = null;
            try
            {
                using (var zip = ZipFile.OpenRead(path))
                {
                    var manifest = zip.GetEntry("upack.json");
                    if (manifest != null)
                    {
                        using (var reader = new StreamReader(manifest.Open()))
                        {
                            var json = JObject.Parse(reader.ReadToEnd());
                            name = (string)json["name"] ?? name;
                            description = (string)json["description"];
                            Version.TryParse(((string)json["version"] ?? string.Empty).Split('-', '+')[0], out version);
                        }
                    }

                    var dlls = zip.Entries.Where(e => e.FullName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)).ToList();
                    var main = dlls.FirstOrDefault(e => string.Equals(Path.GetFileNameWithoutExtension(e.Name), name, StringComparison.OrdinalIgnoreCase)) ?? dlls.FirstOrDefault()
                        ?? throw new InvalidOperationException($"The extension package {path} holds no assembly.");

                    var folder = Path.Combine(CommonCachePath ?? Path.GetTempPath(), name, version?.ToString() ?? "0");
                    Directory.CreateDirectory(folder);
                    foreach (var dll in dlls)
                    {
                        var target = Path.Combine(folder, dll.Name);
                        if (!File.Exists(target) || new FileInfo(target).Length != dll.Length)
                            dll.ExtractToFile(target, true);
                    }

                    var assembly = Assembly.LoadFrom(Path.Combine(folder, main.Name));
                    return new PrivobexExtension(name, path, assembly, new ExtensionLoadResult(true, version ?? assembly.GetName().Version), description);
                }
            }
            catch (Exception ex)
            {
                return new PrivobexExtension(name, path, null, new ExtensionLoadResult(false, version ?? new Version(0, 0), new[] { ex }), description);
            }
        }

        /// <summary>A new operation of the class <see cref="TryGetOperation"/> finds for the name, or null when none does.</summary>
        public static Privobex.Extensibility.Operations.Operation CreateOperation(Privobex.ExecutionEngine.QualifiedName name)
        {
            var type = TryGetOperation(name.Namespace, name.Name);
            return type == null ? null : (Privobex.Extensibility.Operations.Operation)Activator.CreateInstance(type);
        }

        /// <summary>
        /// The operation class an installed extension provides for a script name such as
        /// Namespace::Name, or null when none does.
        /// </summary>
        public static Type TryGetOperation(string @namespace, string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;

            bool inNamespace(PrivobexExtension extension, Type type) => string.IsNullOrEmpty(@namespace)
                || string.Equals(@namespace, extension.ScriptNamespace, StringComparison.OrdinalIgnoreCase)
                || string.Equals(@namespace, ScriptNamespaceAttribute.GetScriptNamespace(type), StringComparison.OrdinalIgnoreCase);

            return GetExtensions()
                .SelectMany(e => e.GetAssemblies().SelectMany(GetTypes)
                    .Where(t => !t.IsAbstract && DerivesFrom(t, "Privobex.Extensibility.Operations.Operation") && GetScriptAliases(t).Contains(name, StringComparer.OrdinalIgnoreCase) && inNamespace(e, t)))
                .FirstOrDefault();
        }

        /// <summary>A public class that can be made (no arguments).</summary>
        internal static bool IsComponentType(Type type) => type.IsPublic && !type.IsAbstract && !type.IsInterface && type.GetConstructor(Type.EmptyTypes) != null;
        /// <summary>The class below object that the type derives from at the root; null for none.</summary>
        internal static Type GetRootBaseType(Type type)
        {
            Type root = null;
            for (var t = type.BaseType; t != null && t != typeof(object); t = t.BaseType)
                root = t;
            return root;
        }

        internal static IEnumerable<Type> GetTypes(Assembly assembly)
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
    /// An extension package found in the extensions folder, or BuildMaster's own components (<see cref="BuiltIn"/>).
    /// </summary>
    public sealed class PrivobexExtension
    {
        private readonly string description;

        public PrivobexExtension(string name, string path, Assembly assembly, ExtensionLoadResult loadResult, string description = null)
        {
            this.Name = name;
            this.Path = path;
            this.Assembly = assembly;
            this.LoadResult = loadResult;
            this.description = description;
        }

        /// <summary>BuildMaster's own assemblies (and the SDK's), as one extension that is always loaded.</summary>
        internal static PrivobexExtension BuiltIn { get; } = new PrivobexExtension(ExtensionsManager.BuiltInExtensionName, null, typeof(ExtensionsManager).Assembly, new ExtensionLoadResult(true, typeof(ExtensionsManager).Assembly.GetName().Version), "BuildMaster's own components.");

        public string Name { get; }
        public string Path { get; }
        public Assembly Assembly { get; }
        public ExtensionLoadResult LoadResult { get; }
        public Version Version => this.LoadResult?.Version ?? this.Assembly?.GetName().Version;
        public string Description => this.description ?? this.Assembly?.GetCustomAttribute<AssemblyDescriptionAttribute>()?.Description;
        public string IconUrl => null;
        public string ScriptNamespace => this.Name;
        /// <summary>The extension's components, each under the extensibility base class (of the SDK or BuildMaster) it derives from at the root.</summary>
        public IEnumerable<ExtensionComponent> AllComponents => this.GetAssemblies()
            .SelectMany(ExtensionsManager.GetTypes)
            .Where(t => ExtensionsManager.IsComponentType(t) && ExtensionsManager.GetRootBaseType(t) is Type root && root.IsAbstract
                && (root.Namespace.StartsWith("Privobex.Extensibility", StringComparison.Ordinal) || root.Namespace.StartsWith("Privobex.BuildMaster.Extensibility", StringComparison.Ordinal)))
            .Select(t => new ExtensionComponent(t, ExtensionsManager.GetRootBaseType(t), this == BuiltIn ? null : this))
            .ToList();

        /// <summary>The assemblies the components come from: the extension's, or for BuiltIn BuildMaster's and the SDK's.</summary>
        internal IEnumerable<Assembly> GetAssemblies()
        {
            if (this != BuiltIn)
                return this.Assembly == null ? Enumerable.Empty<Assembly>() : new[] { this.Assembly };

            return new[] { this.Assembly, typeof(Privobex.Extensibility.Operations.Operation).Assembly }
                .Concat(AppDomain.CurrentDomain.GetAssemblies().Where(a => a.GetName().Name.StartsWith("Privobex.BuildMaster", StringComparison.OrdinalIgnoreCase)))
                .Distinct();
        }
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
