using System;

namespace Privobex.Extensibility.UserDirectories
{
    /// <summary>
    /// Where users and groups come from and how their passwords are checked. A directory is stored
    /// as persisted object XML (see Privobex.Serialization.Persistence) in the UserDirectories table.
    /// </summary>
    public abstract class UserDirectory
    {
        /// <summary>The user of a request that nobody signed in to.</summary>
        public static IUserDirectoryUser AnonymousUser { get; } = new PseudoUser("Anonymous");
        /// <summary>The user of a request authenticated by an API key.</summary>
        public static IUserDirectoryUser ApiKeyUser { get; } = new PseudoUser("API Key");
        /// <summary>The group every user, signed in or not, belongs to.</summary>
        public static IUserDirectoryGroup EveryoneGroup { get; } = new PseudoGroup("Everyone");
        /// <summary>The group every signed-in user belongs to.</summary>
        public static IUserDirectoryGroup AuthenticatedGroup { get; } = new PseudoGroup("Authenticated");

        /// <summary>The named user, or null when the directory has none.</summary>
        public abstract IUserDirectoryUser TryGetUser(string userName);
        /// <summary>The named group, or null when the directory has none.</summary>
        public abstract IUserDirectoryGroup TryGetGroup(string groupName);
        /// <summary>The named user when <paramref name="password"/> is theirs; otherwise null.</summary>
        public abstract IUserDirectoryUser TryGetAndValidateUser(string userName, string password);

        /// <summary>What the directory is, for messages and lists (its type's name unless it says more).</summary>
        public virtual Privobex.Documentation.RichDescription GetDescription() => new Privobex.Documentation.RichDescription(this.GetType().Name);

        /// <summary>Messages the directory logs while it searches (the directory editors show them).</summary>
        public event EventHandler<Privobex.Diagnostics.LogMessageEventArgs> MessageLogged;

        /// <summary>The users and groups whose names contain <paramref name="searchTerm"/>; none unless the directory can search.</summary>
        public virtual System.Collections.Generic.IEnumerable<IUserDirectoryPrincipal> FindPrincipals(string searchTerm) => new IUserDirectoryPrincipal[0];

        /// <summary>
        /// The user of a Windows logon name ("DOMAIN\user" or "user@domain"), or null.
        /// </summary>
        public virtual IUserDirectoryUser TryParseLogonUser(string logonUser)
        {
            if (string.IsNullOrEmpty(logonUser))
                return null;

            var name = logonUser;
            var slash = name.LastIndexOf('\\');
            if (slash >= 0)
                name = name.Substring(slash + 1);
            var at = name.IndexOf('@');
            if (at >= 0)
                name = name.Substring(0, at);
            return this.TryGetUser(name);
        }

        private sealed class PseudoUser : IUserDirectoryUser
        {
            public PseudoUser(string name) => this.Name = name;

            public string Name { get; }
            public string DisplayName => this.Name;
            public string EmailAddress => null;

            public bool IsMemberOfGroup(string groupName) => string.Equals(groupName, EveryoneGroup.Name, StringComparison.OrdinalIgnoreCase);
            public override string ToString() => this.Name;
        }

        private sealed class PseudoGroup : IUserDirectoryGroup
        {
            public PseudoGroup(string name) => this.Name = name;

            public string Name { get; }
            public string DisplayName => this.Name;

            public bool IsMemberOfGroup(string groupName) => string.Equals(groupName, this.Name, StringComparison.OrdinalIgnoreCase);
            public override string ToString() => this.Name;
        }
    }
}
