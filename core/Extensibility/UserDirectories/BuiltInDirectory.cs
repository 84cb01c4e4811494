/*
 * Answers user, group and password questions from the database by loading rows through DB calls
 * and wrapping them in private user and group objects. Password checks derive a hash from the
 * password and the stored salt, then compare it byte for byte with the stored hash. SetPassword
 * writes the hash and salt that the check later reads, so both must use the same iteration count
 * and hash length. Every user also belongs to the everyone and authenticated groups, and names
 * compare without case.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security.Cryptography;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Extensibility.UserDirectories;

namespace Privobex.BuildMaster.Extensibility.UserDirectories
{
    /// <summary>
    /// The users and groups of BuildMaster's own database (Users, Groups, UserGroups). A password
    /// is checked against the PBKDF2 hash that resetadminpassword and the user pages store: 10000
    /// iterations with the stored salt, 20 bytes.
    /// </summary>
    [DisplayName("Built-in")]
    public sealed class BuiltInDirectory : UserDirectory
    {
        /// <summary>
        /// An empty or null name returns null without a query; otherwise the user's group names
        /// come from the same query result as the user row.
        /// </summary>
        public override IUserDirectoryUser TryGetUser(string userName)
        {
            if (string.IsNullOrEmpty(userName))
                return null;

            var data = DB.Users_GetUser(userName);
            var row = data.Users.FirstOrDefault();
            return row == null ? null : new BuiltInUser(row, data.UserGroups.Select(g => g.Group_Name));
        }

        public override IUserDirectoryGroup TryGetGroup(string groupName)
        {
            if (string.IsNullOrEmpty(groupName))
                return null;

            // All groups are loaded and matched in memory without case, and the first match wins;
            // the stored spelling of the name is kept.
            var row = DB.Users_GetGroups().FirstOrDefault(g => string.Equals(g.Group_Name, groupName, StringComparison.OrdinalIgnoreCase));
            return row == null ? null : new BuiltInGroup(row.Group_Name);
        }

        public override IUserDirectoryUser TryGetAndValidateUser(string userName, string password)
        {
            // Only a null password is refused up front; an empty password is hashed and compared
            // like any other.
            if (string.IsNullOrEmpty(userName) || password == null)
                return null;

            var data = DB.Users_GetUser(userName);
            var row = data.Users.FirstOrDefault();
            // A missing user and a user with no stored hash or salt both give null rather than an
            // error, so neither can sign in with a password.
            if (row?.Password_Bytes == null || row.Salt_Bytes == null)
                return null;

            // The 10000 iterations and the 20-byte length must match SetPassword; if either
            // differs, no stored password would match again.
            using (var pbkdf = new Rfc2898DeriveBytes(password, row.Salt_Bytes, 10000))
            {
                if (!pbkdf.GetBytes(20).SequenceEqual(row.Password_Bytes))
                    return null;
            }

            return new BuiltInUser(row, data.UserGroups.Select(g => g.Group_Name));
        }

        /// <summary>
        /// A null term becomes empty, and IndexOf finds an empty term at 0, so every user and group
        /// is returned. The queries run only when the result is enumerated, and users come before
        /// groups.
        /// </summary>
        public override IEnumerable<IUserDirectoryPrincipal> FindPrincipals(string searchTerm)
        {
            var term = searchTerm ?? string.Empty;
            var data = DB.Users_GetUsers();
            foreach (var row in data.Users.Where(u => Contains(u.User_Name, term) || Contains(u.Display_Name, term)))
                yield return new BuiltInUser(row, data.UserGroups.Where(g => string.Equals(g.User_Name, row.User_Name, StringComparison.OrdinalIgnoreCase)).Select(g => g.Group_Name));
            foreach (var row in DB.Users_GetGroups().Where(g => Contains(g.Group_Name, term)))
                yield return new BuiltInGroup(row.Group_Name);
        }

        /// <summary>
        /// A null name or display name never matches, even for an empty term.
        /// </summary>
        private static bool Contains(string value, string term) => value != null && value.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>Stores the PBKDF2 hash of <paramref name="password"/> with a new salt for the user.</summary>
        public static void SetPassword(string userName, string password)
        {
            // Each call makes a new random 10-byte salt, so the same password gives a different
            // hash each time; the salt is stored beside the hash for later checks.
            using (var pbkdf = new Rfc2898DeriveBytes(password, 10, 10000))
            {
                var hash = pbkdf.GetBytes(20);
                DB.Users_SetPassword(userName, hash, pbkdf.Salt);
            }
        }

        private sealed class BuiltInUser : IUserDirectoryUser
        {
            private readonly HashSet<string> groups;

            public BuiltInUser(Data.Tables.Users row, IEnumerable<string> groups)
            {
                this.Name = row.User_Name;
                this.DisplayName = row.Display_Name;
                this.EmailAddress = row.Email_Address;
                // The two built-in group names are added to the stored ones, and the
                // case-insensitive set merges any that are already stored.
                this.groups = new HashSet<string>(groups, StringComparer.OrdinalIgnoreCase)
                {
                    EveryoneGroup.Name,
                    AuthenticatedGroup.Name
                };
            }

            public string Name { get; }
            public string DisplayName { get; }
            public string EmailAddress { get; }

            /// <summary>
            /// A null group name gives false rather than reaching the set.
            /// </summary>
            public bool IsMemberOfGroup(string groupName) => groupName != null && this.groups.Contains(groupName);

            /// <summary>
            /// Two objects for the same user compare equal whatever the case of the name, and
            /// GetHashCode uses the same comparer so they hash alike.
            /// </summary>
            public override bool Equals(object obj) => obj is BuiltInUser other && string.Equals(this.Name, other.Name, StringComparison.OrdinalIgnoreCase);
            public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.Name);
            public override string ToString() => this.Name;
        }

        private sealed class BuiltInGroup : IUserDirectoryGroup
        {
            public BuiltInGroup(string name) => this.Name = name;

            public string Name { get; }
            public string DisplayName => this.Name;

            /// <summary>
            /// A group is a member only of itself; no nested group membership is resolved here.
            /// </summary>
            public bool IsMemberOfGroup(string groupName) => string.Equals(groupName, this.Name, StringComparison.OrdinalIgnoreCase);

            public override bool Equals(object obj) => obj is BuiltInGroup other && string.Equals(this.Name, other.Name, StringComparison.OrdinalIgnoreCase);
            public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.Name);
            public override string ToString() => this.Name;
        }
    }
}
