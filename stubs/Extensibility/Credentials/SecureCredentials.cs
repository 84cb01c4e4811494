// Replacement for the outside Privobex.Extensibility library: the base class of secure credentials
// (username/password, keys, tokens) that are stored as persisted object XML.
using Privobex.Documentation;

namespace Privobex.Extensibility.Credentials
{
    public abstract class SecureCredentials
    {
        /// <summary>A short description of the credential's values for lists; none by default.</summary>
        public virtual RichDescription GetDescription() => null;
    }
}
