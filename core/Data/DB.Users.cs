/*
 * Stores users, groups and the UserGroups rows linking them. Names are compared without regard to
 * case by applying LOWER on both sides, and the upserts conflict on LOWER(name), so "Alice" and
 * "alice" are the same user. Memberships arrive as small XML lists that are parsed into arrays and
 * replaced wholesale: existing rows are deleted, then only names found in both Users and Groups
 * are inserted.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data
{
    partial class DB
    {
        partial class Outputs
        {
            /// <summary>
            /// Users is empty when the name is unknown; UserGroups holds that user's memberships,
            /// sorted by group name.
            /// </summary>
            public sealed class Users_GetUser
            {
                public List<Tables.Users> Users { get; set; }
                public List<UserGroups> UserGroups { get; set; }
            }
            /// <summary>
            /// Every user, and every membership sorted by user name, then group name.
            /// </summary>
            public sealed class Users_GetUsers
            {
                public List<Tables.Users> Users { get; set; }
                public List<UserGroups> UserGroups { get; set; }
            }
        }

        public static Outputs.Users_GetUser Users_GetUser(string User_Name) => Context.Default.Users_GetUser(User_Name);
        public static Outputs.Users_GetUsers Users_GetUsers() => Context.Default.Users_GetUsers();
        public static List<Groups> Users_GetGroups() => Context.Default.Users_GetGroups();
        public static void Users_CreateOrUpdateUser(string User_Name, string Display_Name, string Email_Address, string Groups_Xml, bool Password_Change_Required) => Context.Default.Users_CreateOrUpdateUser(User_Name, Display_Name, Email_Address, Groups_Xml, Password_Change_Required);
        public static void Users_CreateOrUpdateGroup(string Group_Name, string Users_Xml) => Context.Default.Users_CreateOrUpdateGroup(Group_Name, Users_Xml);
        public static void Users_SetPassword(string User_Name, byte[] Password_Bytes, byte[] Salt_Bytes) => Context.Default.Users_SetPassword(User_Name, Password_Bytes, Salt_Bytes);
        public static void Users_DeleteUser(string User_Name) => Context.Default.Users_DeleteUser(User_Name);
        public static void Users_DeleteGroup(string Group_Name) => Context.Default.Users_DeleteGroup(Group_Name);

        partial class Context
        {
            /// <summary>
            /// Shared by both user reads, so Users_GetUser and Users_GetUsers fill the same
            /// Tables.Users fields, including the password and salt bytes.
            /// </summary>
            private const string UserColumns = "User_Name, Display_Name, Email_Address, Password_Bytes, Salt_Bytes, Password_Change_Required";

            /// <summary>The user (name matched without regard to case) and the user's group memberships.</summary>
            public Outputs.Users_GetUser Users_GetUser(string User_Name) => this.QueryMultiple(
                $"SELECT {UserColumns} FROM Users WHERE LOWER(User_Name) = LOWER(@User_Name); " +
                "SELECT ug.User_Name, ug.Group_Name FROM UserGroups ug WHERE LOWER(ug.User_Name) = LOWER(@User_Name) ORDER BY ug.Group_Name",
                new { User_Name },
                g => new Outputs.Users_GetUser { Users = g.Read<Tables.Users>().ToList(), UserGroups = g.Read<UserGroups>().ToList() });

            public Outputs.Users_GetUsers Users_GetUsers() => this.QueryMultiple(
                $"SELECT {UserColumns} FROM Users ORDER BY User_Name; " +
                "SELECT User_Name, Group_Name FROM UserGroups ORDER BY User_Name, Group_Name",
                null,
                g => new Outputs.Users_GetUsers { Users = g.Read<Tables.Users>().ToList(), UserGroups = g.Read<UserGroups>().ToList() });
            /// <summary>
            /// Runs the synchronous query on a thread-pool thread through Task.Run.
            /// </summary>
            public Task<Outputs.Users_GetUsers> Users_GetUsersAsync() => Task.Run(() => this.Users_GetUsers());

            public List<Groups> Users_GetGroups() => this.Query<Groups>("SELECT Group_Name FROM Groups ORDER BY Group_Name");

            /// <summary>
            /// Adds the user or updates its names; <paramref name="Groups_Xml"/>
            /// (&lt;groups&gt;&lt;group&gt;name&lt;/group&gt;...&lt;/groups&gt;) replaces its memberships with the
            /// listed groups that exist; a null list leaves them as they are.
            /// </summary>
            public void Users_CreateOrUpdateUser(string User_Name, string Display_Name, string Email_Address, string Groups_Xml, bool Password_Change_Required)
            {
                // A name that matches an existing user in any case updates the display name, email
                // and flag but keeps the stored User_Name casing and password columns. For
                // example, calling with "ALICE" updates the row for "Alice".
                this.Execute(
                    "INSERT INTO Users (User_Name, Display_Name, Email_Address, Password_Change_Required) VALUES (@User_Name, @Display_Name, @Email_Address, @Password_Change_Required) " +
                    "ON CONFLICT ((LOWER(User_Name))) DO UPDATE SET Display_Name = EXCLUDED.Display_Name, Email_Address = EXCLUDED.Email_Address, Password_Change_Required = EXCLUDED.Password_Change_Required",
                    new { User_Name, Display_Name, Email_Address, Password_Change_Required });

                // Only null skips the membership step: "<groups/>" is not null, so it clears every
                // membership.
                if (Groups_Xml == null)
                    return;

                // Only direct group children are read, each by its inner text. XElement.Parse
                // throws on malformed XML after the user row is already written.
                var groups = XElement.Parse(Groups_Xml).Elements("group").Select(e => e.Value).ToArray();
                // Stored names come from Users and Groups, not from the XML. For example, a list
                // of "ops" and "nope" where only "Ops" exists gives the single row ("Alice",
                // "Ops").
                this.Execute(
                    "DELETE FROM UserGroups WHERE LOWER(User_Name) = LOWER(@User_Name); " +
                    "INSERT INTO UserGroups (User_Name, Group_Name) " +
                    "SELECT u.User_Name, g.Group_Name FROM Users u CROSS JOIN Groups g WHERE LOWER(u.User_Name) = LOWER(@User_Name) AND LOWER(g.Group_Name) = ANY(SELECT LOWER(x) FROM UNNEST(@groups) x)",
                    new { User_Name, groups });
            }

            /// <summary>
            /// Adds the group when missing; <paramref name="Users_Xml"/>
            /// (&lt;users&gt;&lt;username&gt;name&lt;/username&gt;...&lt;/users&gt;) replaces its members with the
            /// listed users that exist; a null list leaves them as they are.
            /// </summary>
            public void Users_CreateOrUpdateGroup(string Group_Name, string Users_Xml)
            {
                // If a group with the same lowercased name already exists, the insert is skipped
                // without an error.
                this.Execute("INSERT INTO Groups (Group_Name) VALUES (@Group_Name) ON CONFLICT ((LOWER(Group_Name))) DO NOTHING", new { Group_Name });

                if (Users_Xml == null)
                    return;

                var users = XElement.Parse(Users_Xml).Elements("username").Select(e => e.Value).ToArray();
                // Mirrors the user case: only listed users that exist are linked, each under its
                // stored name.
                this.Execute(
                    "DELETE FROM UserGroups WHERE LOWER(Group_Name) = LOWER(@Group_Name); " +
                    "INSERT INTO UserGroups (User_Name, Group_Name) " +
                    "SELECT u.User_Name, g.Group_Name FROM Users u CROSS JOIN Groups g WHERE LOWER(g.Group_Name) = LOWER(@Group_Name) AND LOWER(u.User_Name) = ANY(SELECT LOWER(x) FROM UNNEST(@users) x)",
                    new { Group_Name, users });
            }

            /// <summary>
            /// An unknown name updates nothing. The bytes are stored exactly as passed in.
            /// </summary>
            public void Users_SetPassword(string User_Name, byte[] Password_Bytes, byte[] Salt_Bytes) => this.Execute(
                "UPDATE Users SET Password_Bytes = @Password_Bytes, Salt_Bytes = @Salt_Bytes WHERE LOWER(User_Name) = LOWER(@User_Name)",
                new { User_Name, Password_Bytes, Salt_Bytes });

            /// <summary>
            /// Deletes only the Users row, matching the name without regard to case.
            /// </summary>
            public void Users_DeleteUser(string User_Name) => this.Execute("DELETE FROM Users WHERE LOWER(User_Name) = LOWER(@User_Name)", new { User_Name });
            public void Users_DeleteGroup(string Group_Name) => this.Execute("DELETE FROM Groups WHERE LOWER(Group_Name) = LOWER(@Group_Name)", new { Group_Name });
        }
    }
}
