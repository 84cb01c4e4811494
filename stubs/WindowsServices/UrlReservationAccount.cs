// Replacement for the outside Privobex.WindowsServices library: the account a URL reservation is
// made for. The stand-in has no account database, so it keeps the name as given; only a name that
// is not "user" or "domain\user" cannot be parsed.
using System;

namespace Privobex.WindowsServices
{
    public sealed class UrlReservationAccount
    {
        public UrlReservationAccount(string userName)
        {
            var parts = userName.Split('\\');
            if (parts.Length > 2 || Array.Exists(parts, p => p.Trim() == ""))
                throw new ArgumentException($"\"{userName}\" is not an account name.", nameof(userName));

            this.UserName = userName;
        }

        public string UserName { get; }

        public override string ToString() => this.UserName;
    }
}
