// Replacement for the outside Privobex extensions library: credentials of a user name and a private key.
using System.ComponentModel;
using System.Security;
using Privobex.Documentation;
using Privobex.Extensibility.Credentials;

namespace Privobex.Extensions.Credentials
{
    [DisplayName("Private Key")]
    public sealed class PrivateKeyCredentials : SecureCredentials
    {
        [DisplayName("User name")]
        public string UserName { get; set; }
        [DisplayName("Private key")]
        [PasswordPropertyText(true)]
        public SecureString PrivateKey { get; set; }

        public override RichDescription GetDescription() => new RichDescription(this.UserName);
    }
}
