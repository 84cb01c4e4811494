// Replacement for the outside Privobex.Web library: the settings form of a kind of secure resource; the
// resource's credentials are chosen beside it (their name is read through getCredentialName).
using System;

namespace Privobex.Web.Editors
{
    public static class SecureResourceEditor
    {
        public static ExtensionEditor GetEditor(Type resourceType, Func<string> getCredentialName) => new ExtensionEditor(resourceType);
    }
}
