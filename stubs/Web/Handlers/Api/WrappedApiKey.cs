// Replacement for the outside Privobex.Web library: the API key a request gave, and what the
// application stored for it.
namespace Privobex.Web.Handlers.Api
{
    public sealed class WrappedApiKey
    {
        public WrappedApiKey(string keyText, object key)
        {
            this.KeyText = keyText;
            this.Key = key;
        }

        /// <summary>The key's text as the request gave it; null when the request gave none.</summary>
        public string KeyText { get; }
        /// <summary>
        /// The key's settings (the application's own type, read from the key's stored configuration);
        /// null when no key of that text exists.
        /// </summary>
        public dynamic Key { get; }
    }
}
