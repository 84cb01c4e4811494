// Replacement for the outside Privobex.Web library: the editor of a user directory's settings.
using System;

namespace Privobex.Web.Editors
{
    public static class UserDirectoryEditor
    {
        /// <summary>The settings form of the user directory type <paramref name="type"/>.</summary>
        public static ExtensionEditor GetEditor(Type type)
        {
            return new ExtensionEditor(type);
        }
    }
}
