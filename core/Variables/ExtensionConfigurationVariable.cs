using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;

namespace Privobex.BuildMaster.Variables
{
    /// <summary>
    /// A configuration variable that an installed extension declares (assembly-level
    /// <see cref="ExtensionConfigurationVariableAttribute"/>); its values are stored as ordinary
    /// configuration variables of the same name, globally or at a scope.
    /// </summary>
    public sealed class ExtensionConfigurationVariable
    {
        private ExtensionConfigurationVariable(string extensionName, ExtensionConfigurationVariableAttribute attribute)
        {
            this.ExtensionName = extensionName;
            this.Name = attribute.Name;
            this.Description = attribute.Description;
            this.DefaultValue = attribute.DefaultValue;
            this.Required = attribute.Required;
            this.Type = attribute.Type;
            this.SuggestionProvider = attribute.SuggestionProvider;
        }

        public string ExtensionName { get; }
        public string Name { get; }
        public string Description { get; }
        public string DefaultValue { get; }
        public bool Required { get; }
        public ExpectedValueDataType Type { get; }
        /// <summary>An ISuggestionProvider type, or null.</summary>
        public Type SuggestionProvider { get; }

        /// <summary>The stored values of this variable, at every scope.</summary>
        public IEnumerable<Data.Tables.Variables> GetConfigurationVariables()
        {
            return DB.Variables_GetVariables().Where(v => string.Equals(v.Variable_Name, this.Name, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>The variables the named extension declares (none for an unknown extension).</summary>
        public static IEnumerable<ExtensionConfigurationVariable> GetExtensionVariables(string extensionName)
        {
            return GetAll().Where(v => string.Equals(v.ExtensionName, extensionName, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>The variable of that name that an installed extension declares, or null.</summary>
        public static ExtensionConfigurationVariable GetExtensionVariable(string variableName)
        {
            return GetAll().FirstOrDefault(v => string.Equals(v.Name, variableName, StringComparison.OrdinalIgnoreCase));
        }

        public static bool IsDefined(string variableName) => GetExtensionVariable(variableName) != null;

        private static IEnumerable<ExtensionConfigurationVariable> GetAll()
        {
            return from e in ExtensionsManager.GetExtensions()
                   where e.Assembly != null
                   from a in e.Assembly.GetCustomAttributes<ExtensionConfigurationVariableAttribute>()
                   select new ExtensionConfigurationVariable(e.Name, a);
        }
    }
}
