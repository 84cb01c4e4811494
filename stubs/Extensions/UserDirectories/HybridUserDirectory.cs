// Replacement for the outside user-directories extension's hybrid directory: several stored user
// directories searched in order. The product fills Directories from DirectoryIDs when it loads one.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Privobex.Extensibility.UserDirectories;

namespace Privobex.Extensions.UserDirectories
{
    [DisplayName("Hybrid")]
    [Description("Combines several user directories; users and groups are looked up in each in turn.")]
    public sealed class HybridUserDirectory : UserDirectory
    {
        /// <summary>The ids of the stored user directories, in search order.</summary>
        public int[] DirectoryIDs { get; set; }

        /// <summary>The directories of <see cref="DirectoryIDs"/>, as given to <see cref="SetDirectories"/> by whoever loaded this one.</summary>
        public IReadOnlyList<UserDirectory> Directories { get; private set; } = new UserDirectory[0];

        public void SetDirectories(IEnumerable<UserDirectory> directories) => this.Directories = directories.ToList();

        public override IUserDirectoryUser TryGetUser(string userName) => this.First(d => d.TryGetUser(userName));
        public override IUserDirectoryGroup TryGetGroup(string groupName) => this.Directories.Select(d => d.TryGetGroup(groupName)).FirstOrDefault(g => g != null);
        public override IUserDirectoryUser TryGetAndValidateUser(string userName, string password) => this.First(d => d.TryGetAndValidateUser(userName, password));
        public override IUserDirectoryUser TryParseLogonUser(string logonUser) => this.First(d => d.TryParseLogonUser(logonUser));

        public override IEnumerable<IUserDirectoryPrincipal> FindPrincipals(string searchTerm)
        {
            return this.Directories.SelectMany(d => d.FindPrincipals(searchTerm).Select(p => p is IUserDirectoryUser u ? new UserWrapper(u, d) : p));
        }

        private IUserDirectoryUser First(Func<UserDirectory, IUserDirectoryUser> find)
        {
            foreach (var directory in this.Directories)
            {
                var user = find(directory);
                if (user != null)
                    return new UserWrapper(user, directory);
            }
            return null;
        }

        /// <summary>A user found in one of the combined directories, with that directory.</summary>
        public sealed class UserWrapper : IUserDirectoryUser
        {
            public UserWrapper(IUserDirectoryUser user, UserDirectory directory)
            {
                this.User = user ?? throw new ArgumentNullException(nameof(user));
                this.Directory = directory;
            }

            public IUserDirectoryUser User { get; }
            /// <summary>The directory that holds the account.</summary>
            public UserDirectory Directory { get; }

            public string Name => this.User.Name;
            public string DisplayName => this.User.DisplayName;
            public string EmailAddress => this.User.EmailAddress;
            public bool IsMemberOfGroup(string groupName) => this.User.IsMemberOfGroup(groupName);

            public override bool Equals(object obj) => obj is UserWrapper other ? this.User.Equals(other.User) : this.User.Equals(obj);
            public override int GetHashCode() => this.User.GetHashCode();
            public override string ToString() => this.User.ToString();
        }
    }
}
