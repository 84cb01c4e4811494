// Replacement for the outside Privobex.WindowsServices library: an HTTP.SYS URL reservation (a URL
// prefix and the accounts that may listen on it).
using System.Collections.Generic;

namespace Privobex.WindowsServices
{
    public sealed class UrlReservation
    {
        public UrlReservation(string url, UrlReservationAccount[] accounts)
        {
            this.Url = url;
            this.Accounts = accounts;
        }

        public string Url { get; }
        public IReadOnlyList<UrlReservationAccount> Accounts { get; }

        public override string ToString() => $"{this.Url} ({string.Join(", ", this.Accounts)})";
    }
}
