namespace Privobex.BuildMaster.Web.Security.UserDirectories
{
    /// <summary>
    /// A Windows logon name split into its domain and user id ("DOMAIN\user" or "user@domain").
    /// </summary>
    public sealed class DomainId
    {
        public DomainId(string domain, string id)
        {
            this.Domain = domain;
            this.Id = id;
        }

        /// <summary>The domain; null when the logon name names none.</summary>
        public string Domain { get; }
        public string Id { get; }

        /// <summary>The parts of the logon name; null for an empty name.</summary>
        public static DomainId Parse(string logonUser)
        {
            if (string.IsNullOrWhiteSpace(logonUser))
                return null;

            logonUser = logonUser.Trim();
            int slash = logonUser.IndexOf('\\');
            if (slash >= 0)
                return new DomainId(slash > 0 ? logonUser.Substring(0, slash) : null, logonUser.Substring(slash + 1));

            int at = logonUser.LastIndexOf('@');
            if (at > 0)
                return new DomainId(logonUser.Substring(at + 1), logonUser.Substring(0, at));

            return new DomainId(null, logonUser);
        }

        public override string ToString() => this.Domain == null ? this.Id : this.Domain + "\\" + this.Id;
    }
}
