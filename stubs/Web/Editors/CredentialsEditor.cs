// Replacement for the outside Privobex.Web library: the settings form of a kind of secure credentials.
using System;

namespace Privobex.Web.Editors
{
    public static class CredentialsEditor
    {
        public static ExtensionEditor GetEditor(Type credentialsType) => new ExtensionEditor(credentialsType);
    }
}
