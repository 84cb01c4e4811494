// Replacement for the outside Privobex.Web library: the editor of a custom promotion requirement's settings.
using System;
using Privobex.Extensibility.PromotionRequirements;

namespace Privobex.Web.Editors
{
    public static class PromotionRequirementEditor
    {
        /// <summary>The settings form of the promotion requirement type <paramref name="type"/>.</summary>
        public static ExtensionEditor GetEditor(Type type)
        {
            if (type == null)
                throw new ArgumentNullException(nameof(type));
            if (!typeof(PromotionRequirement).IsAssignableFrom(type))
                throw new ArgumentException(type.FullName + " is not a promotion requirement.", nameof(type));
            return new ExtensionEditor(type);
        }
    }
}
