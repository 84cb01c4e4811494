// Replacement for the outside Privobex.Web library: the editor of a variable type's settings.
using System;
using Privobex.Extensibility.VariableTemplates;

namespace Privobex.Web.Editors
{
    public static class VariableTemplateTypeEditor
    {
        /// <summary>The settings form of the variable type <paramref name="type"/>.</summary>
        public static ExtensionEditor GetEditor(Type type)
        {
            if (type == null)
                throw new ArgumentNullException(nameof(type));
            if (!typeof(VariableTemplateType).IsAssignableFrom(type))
                throw new ArgumentException(type.FullName + " is not a variable type.", nameof(type));
            return new ExtensionEditor(type);
        }
    }
}
