// Replacement for the outside Privobex extensions library: credentials of a user name and a password.
using System.ComponentModel;
using System.Security;
using Privobex.Documentation;
using Privobex.Extensibility.Credentials;

namespace Privobex.Extensions.Credentials
{
    [DisplayName("Username & Password")]
    public sealed class UsernamePasswordCredentials : SecureCredentials
    {
        [DisplayName("User name")]
        public string UserName { get; set; }
        [DisplayName("Password")]
        [PasswordPropertyText(true)]
        public SecureString Password { get; set; }

        public override RichDescription GetDescription() => new RichDescription(this.UserName);
    }
}
