// Replacement for the outside Privobex.Web library: the editor of a raft repository's settings.
using System;
using Privobex.Extensibility.RaftRepositories;

namespace Privobex.Web.Editors
{
    public static class RaftRepository2Editor
    {
        /// <summary>
        /// The settings form of the raft type <paramref name="type"/>; <paramref name="environmentId"/>
        /// is the environment the raft is restricted to (the scope its credentials are chosen in).
        /// </summary>
        public static ExtensionEditor GetEditor(Type type, int? environmentId)
        {
            if (type == null)
                throw new ArgumentNullException(nameof(type));
            if (!typeof(RaftRepository2).IsAssignableFrom(type))
                throw new ArgumentException(type.FullName + " is not a raft repository.", nameof(type));
            return new ExtensionEditor(type) { EditorContext = environmentId };
        }
    }
}
