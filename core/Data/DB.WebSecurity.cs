/*
 * Reads privileges and their role tasks, keeps the list of named users, and stores per-user
 * settings in PostgreSQL. Each static DB method forwards to Context.Default, whose methods run one
 * SQL statement each. User names are matched in any case, by lowering both sides, in each lookup
 * and delete of named users and in the settings read.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Data;

namespace Privobex.BuildMaster.Data
{
    partial class DB
    {
        /// <summary>
        /// Passing null for either argument turns that filter off, so a call with no arguments
        /// returns every privilege.
        /// </summary>
        public static List<Privileges_Extended> Security_GetPrivileges(int? UserDirectory_Id = null, int? Application_Id = null) => Context.Default.Security_GetPrivileges(UserDirectory_Id, Application_Id);
        /// <summary>
        /// Returns one row per privilege and task of its role: a privilege whose role has three
        /// tasks yields three rows, and one whose role has no tasks yields none.
        /// </summary>
        public static List<PrivilegeTasks> Security_GetPrivilegeTasks(int UserDirectory_Id) => Context.Default.Security_GetPrivilegeTasks(UserDirectory_Id);
        public static List<NamedUsers> Security_GetNamedUsers() => Context.Default.Security_GetNamedUsers();
        public static Task<List<NamedUsers>> Security_GetNamedUsersAsync() => Context.Default.Security_GetNamedUsersAsync();
        public static Task Security_RemoveNamedUserAsync(string User_Name) => Context.Default.Security_RemoveNamedUserAsync(User_Name);

        public static string UserSettings_GetValue(string User_Name, string Setting_Name) => Context.Default.UserSettings_GetValue(User_Name, Setting_Name);
        public static void UserSettings_SetValue(string User_Name, string Setting_Name, string Value_Text) => Context.Default.UserSettings_SetValue(User_Name, Setting_Name, Value_Text);

        partial class Context
        {
            /// <summary>
            /// The user name matches in any case, but Setting_Name must match exactly.
            /// </summary>
            public string UserSettings_GetValue(string User_Name, string Setting_Name) => this.Scalar<string>(
                "SELECT Value_Text FROM UserSettings WHERE LOWER(User_Name) = LOWER(@User_Name) AND Setting_Name = @Setting_Name",
                new { User_Name, Setting_Name });

            /// <summary>
            /// The conflict target is the pair as given, without lower, so a unique key on
            /// (User_Name, Setting_Name) must exist; a repeat call replaces only Value_Text.
            /// </summary>
            public void UserSettings_SetValue(string User_Name, string Setting_Name, string Value_Text) => this.Execute(
                "INSERT INTO UserSettings (User_Name, Setting_Name, Value_Text) VALUES (@User_Name, @Setting_Name, @Value_Text) " +
                "ON CONFLICT (User_Name, Setting_Name) DO UPDATE SET Value_Text = EXCLUDED.Value_Text",
                new { User_Name, Setting_Name, Value_Text });

            private const string PrivilegesSql =
                "SELECT p.Privilege_Id, p.UserDirectory_Id, p.Principal_Name, p.PrincipalType_Code, p.Role_Id, r.Role_Name, " +
                "p.ApplicationGroup_Id, ag.ApplicationGroup_Name, p.Application_Id, a.Application_Name, p.Environment_Id, e.Environment_Name, p.PrivilegeType_Code " +
                "FROM Privileges p JOIN Roles r ON r.Role_Id = p.Role_Id " +
                "LEFT JOIN ApplicationGroups ag ON ag.ApplicationGroup_Id = p.ApplicationGroup_Id LEFT JOIN Applications a ON a.Application_Id = p.Application_Id " +
                "LEFT JOIN Environments e ON e.Environment_Id = p.Environment_Id " +
                "WHERE (@UserDirectory_Id IS NULL OR p.UserDirectory_Id = @UserDirectory_Id) AND (@Application_Id IS NULL OR p.Application_Id = @Application_Id) " +
                "ORDER BY p.Principal_Name, p.Privilege_Id";

            /// <summary>The privileges of a directory (all directories when null), optionally only those of an application.</summary>
            public List<Privileges_Extended> Security_GetPrivileges(int? UserDirectory_Id = null, int? Application_Id = null) => this.Query<Privileges_Extended>(PrivilegesSql, new { UserDirectory_Id, Application_Id });
            public Task<List<Privileges_Extended>> Security_GetPrivilegesAsync(int? UserDirectory_Id = null, int? Application_Id = null) => this.QueryAsync<Privileges_Extended>(PrivilegesSql, new { UserDirectory_Id, Application_Id });

            /// <summary>Each privilege of the directory with each task of its role: what privilege checks read.</summary>
            public List<PrivilegeTasks> Security_GetPrivilegeTasks(int UserDirectory_Id) => this.Query<PrivilegeTasks>(
                "SELECT p.Principal_Name, p.PrincipalType_Code, rt.Task_Id, p.ApplicationGroup_Id, p.Application_Id, p.Environment_Id, p.PrivilegeType_Code " +
                "FROM Privileges p JOIN RoleTasks rt ON rt.Role_Id = p.Role_Id WHERE p.UserDirectory_Id = @UserDirectory_Id",
                new { UserDirectory_Id });

            /// <summary>
            /// The named user, or null; with <paramref name="Update_LastAccessed_Indicator"/> its last access
            /// becomes now.
            /// </summary>
            public NamedUsers Security_GetNamedUser(string User_Name, YNIndicator Update_LastAccessed_Indicator)
            {
                // The update runs first so the row read next already carries the new time, stored
                // as UTC wall-clock time through AT TIME ZONE 'UTC'.
                if ((bool)Update_LastAccessed_Indicator)
                    this.Execute("UPDATE NamedUsers SET LastAccessed_Date = (NOW() AT TIME ZONE 'UTC') WHERE LOWER(User_Name) = LOWER(@User_Name)", new { User_Name });
                return this.QueryFirst<NamedUsers>("SELECT User_Name, LastAccessed_Date FROM NamedUsers WHERE LOWER(User_Name) = LOWER(@User_Name)", new { User_Name });
            }

            /// <summary>
            /// ON CONFLICT DO NOTHING leaves an existing row, and its last access date, unchanged
            /// instead of failing.
            /// </summary>
            public void Security_AddNamedUser(string User_Name) => this.Execute(
                "INSERT INTO NamedUsers (User_Name, LastAccessed_Date) VALUES (@User_Name, NOW() AT TIME ZONE 'UTC') ON CONFLICT DO NOTHING",
                new { User_Name });

            private const string NamedUsersSql = "SELECT User_Name, LastAccessed_Date FROM NamedUsers ORDER BY User_Name";
            public List<NamedUsers> Security_GetNamedUsers() => this.Query<NamedUsers>(NamedUsersSql);
            public Task<List<NamedUsers>> Security_GetNamedUsersAsync() => this.QueryAsync<NamedUsers>(NamedUsersSql);

            /// <summary>
            /// Removes the user whatever the case of the name; no match deletes nothing.
            /// </summary>
            public Task Security_RemoveNamedUserAsync(string User_Name) => this.ExecuteAsync("DELETE FROM NamedUsers WHERE LOWER(User_Name) = LOWER(@User_Name)", new { User_Name });
        }
    }
}
