/*
 * Keeps roles, the tasks each role bundles, and privileges that attach a role to a directory
 * principal in an optional application group, application or environment scope. Each static DB
 * method forwards to the same-named method on Context.Default. Roles are named or unnamed, and
 * Security_GetOrAddAnonymousRole reuses an unnamed role whose tasks match exactly before making
 * one. Role reads send two statements through QueryMultiple and must read the role rows first,
 * then the role-task rows.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dapper;
using System.Linq;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data
{
    partial class DB
    {
        partial class Outputs
        {
            /// <summary>
            /// Result of Security_GetRoles: one Roles row per role with its two scopeable flags,
            /// and RoleTasks_Extended rows sorted by role id, then task name.
            /// </summary>
            public sealed class Security_GetRoles
            {
                public List<Roles> Roles { get; set; }
                public List<RoleTasks_Extended> RoleTasks_Extended { get; set; }
            }
            /// <summary>
            /// Result of Security_GetRole: Roles has at most one row, because the query groups on
            /// the single requested Role_Id, and it is empty when that id has no row.
            /// </summary>
            public sealed class Security_GetRole
            {
                public List<Roles> Roles { get; set; }
                public List<RoleTasks_Extended> RoleTasks_Extended { get; set; }
            }
        }

        public static List<Tasks> Security_GetTasks() => Context.Default.Security_GetTasks();
        public static Outputs.Security_GetRoles Security_GetRoles(bool? Include_Anonymous_Indicator = null) => Context.Default.Security_GetRoles(Include_Anonymous_Indicator);
        public static Outputs.Security_GetRole Security_GetRole(int? Role_Id) => Context.Default.Security_GetRole(Role_Id);
        public static int Security_CreateOrUpdateRole(int? Role_Id, string Role_Name, string Role_Description, string Tasks_Csv) => Context.Default.Security_CreateOrUpdateRole(Role_Id, Role_Name, Role_Description, Tasks_Csv);
        public static void Security_DeleteRole(int Role_Id) => Context.Default.Security_DeleteRole(Role_Id);
        /// <summary>
        /// Arguments pass by position, so securityPrivilegeId becomes Privilege_Id, directoryId
        /// becomes UserDirectory_Id, and so on in the same order; reordering either parameter list
        /// would swap values of the same type without a compile error.
        /// </summary>
        public static void Security_AddPrivilege(int? securityPrivilegeId, int directoryId, string principalName, string principalType, int roleId, int? applicationGroupId, int? applicationId, int? environmentId, string privilegeType)
            => Context.Default.Security_AddPrivilege(securityPrivilegeId, directoryId, principalName, principalType, roleId, applicationGroupId, applicationId, environmentId, privilegeType);
        public static int? Security_GetOrAddAnonymousRole(string Tasks_Csv, string Role_Description = null) => Context.Default.Security_GetOrAddAnonymousRole(Tasks_Csv, Role_Description);
        public static Task Security_RemovePrivilegeAsync(int Privilege_Id) => Context.Default.Security_RemovePrivilegeAsync(Privilege_Id);

        partial class Context
        {
            public List<Tasks> Security_GetTasks() => this.Query<Tasks>("SELECT Task_Id, Task_Name, Application_Scopeable_Indicator, Environment_Scopeable_Indicator FROM Tasks ORDER BY Task_Id");

            // A role can be scoped to an application (environment) when each of its tasks can.
            private const string RolesSql =
                "SELECT r.Role_Id, r.Role_Name, r.Role_Description, " +
                "COALESCE(BOOL_AND(t.Application_Scopeable_Indicator), TRUE) AS Application_Scopeable_Indicator, " +
                "COALESCE(BOOL_AND(t.Environment_Scopeable_Indicator), TRUE) AS Environment_Scopeable_Indicator " +
                "FROM Roles r LEFT JOIN RoleTasks rt ON rt.Role_Id = r.Role_Id LEFT JOIN Tasks t ON t.Task_Id = rt.Task_Id ";
            /// <summary>
            /// Inner joins, so each row carries both the role name and the task name; the trailing
            /// space lets callers append WHERE directly.
            /// </summary>
            private const string RoleTasksSql =
                "SELECT rt.Role_Id, r.Role_Name, rt.Task_Id, t.Task_Name FROM RoleTasks rt JOIN Roles r ON r.Role_Id = rt.Role_Id JOIN Tasks t ON t.Task_Id = rt.Task_Id ";

            /// <summary>
            /// The named roles and their tasks; with <paramref name="Include_Anonymous_Indicator"/> also the
            /// anonymous ones (the unnamed roles that privileges on single tasks use).
            /// </summary>
            public Outputs.Security_GetRoles Security_GetRoles(bool? Include_Anonymous_Indicator = null) => this.QueryMultiple(
                RolesSql + "WHERE (r.Role_Name IS NOT NULL OR @all) GROUP BY r.Role_Id ORDER BY r.Role_Name, r.Role_Id; " +
                RoleTasksSql + "WHERE (r.Role_Name IS NOT NULL OR @all) ORDER BY rt.Role_Id, t.Task_Name",
                new { all = Include_Anonymous_Indicator ?? false },
                g => new Outputs.Security_GetRoles { Roles = g.Read<Roles>().ToList(), RoleTasks_Extended = g.Read<RoleTasks_Extended>().ToList() });

            /// <summary>
            /// A role with no tasks still yields a row: its LEFT JOINs give NULL, BOOL_AND over
            /// only NULLs is NULL, and COALESCE turns both flags TRUE. A null Role_Id matches
            /// nothing, because = NULL is never true.
            /// </summary>
            public Outputs.Security_GetRole Security_GetRole(int? Role_Id) => this.QueryMultiple(
                RolesSql + "WHERE r.Role_Id = @Role_Id GROUP BY r.Role_Id; " +
                RoleTasksSql + "WHERE rt.Role_Id = @Role_Id ORDER BY t.Task_Name",
                new { Role_Id },
                g => new Outputs.Security_GetRole { Roles = g.Read<Roles>().ToList(), RoleTasks_Extended = g.Read<RoleTasks_Extended>().ToList() });

            /// <summary>
            /// Adds the role (null <paramref name="Role_Id"/>) or renames it, and replaces its tasks with
            /// the ids of <paramref name="Tasks_Csv"/> ("1,2,3"); returns its id.
            /// </summary>
            public int Security_CreateOrUpdateRole(int? Role_Id, string Role_Name, string Role_Description, string Tasks_Csv)
            {
                // Null input gives no ids, and blank pieces are skipped; each piece is trimmed,
                // parsed and deduplicated, so "3, 1,,3" yields [3, 1]. A non-numeric piece makes
                // int.Parse throw before any row is written.
                var taskIds = (Tasks_Csv ?? "").Split(',').Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => int.Parse(s.Trim())).Distinct().ToArray();
                var id = Role_Id == null
                    ? this.Scalar<int>("INSERT INTO Roles (Role_Name, Role_Description) VALUES (@Role_Name, @Role_Description) RETURNING Role_Id", new { Role_Name, Role_Description })
                    : this.Scalar<int>("UPDATE Roles SET Role_Name = @Role_Name, Role_Description = @Role_Description WHERE Role_Id = @Role_Id RETURNING Role_Id", new { Role_Id, Role_Name, Role_Description });
                // The task set is replaced, not merged: every old link is deleted, then only ids
                // present in Tasks are inserted. Unknown ids are dropped without error, and an
                // empty list leaves the role with no tasks.
                this.Execute(
                    "DELETE FROM RoleTasks WHERE Role_Id = @id; " +
                    "INSERT INTO RoleTasks (Role_Id, Task_Id) SELECT @id, Task_Id FROM Tasks WHERE Task_Id = ANY(@taskIds)",
                    new { id, taskIds });
                return id;
            }

            public void Security_DeleteRole(int Role_Id) => this.Execute("DELETE FROM Roles WHERE Role_Id = @Role_Id", new { Role_Id });

            /// <summary>
            /// Grants ("G") or denies ("D") the role to the principal (user "U" or group "G") of the
            /// directory in the given scope; a privilege that is already there is left as it is.
            /// A <paramref name="Privilege_Id"/> rewrites that privilege instead.
            /// </summary>
            /// <summary>
            /// The unnamed role whose tasks are exactly those of <paramref name="Tasks_Csv"/> (task ids,
            /// comma-separated), made when there is none; null when the list names no task.
            /// </summary>
            public int? Security_GetOrAddAnonymousRole(string Tasks_Csv, string Role_Description = null)
            {
                // Ids are parsed with the invariant culture, deduplicated and sorted ascending.
                // The sort matters because the lookup below compares against an array built with
                // ORDER BY Task_Id; for example, "5,2,5" becomes [2, 5].
                var ids = (Tasks_Csv ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(t => int.Parse(t.Trim(), System.Globalization.CultureInfo.InvariantCulture)).Distinct().OrderBy(i => i).ToArray();
                // An empty list returns before any database call, so this method never makes a
                // task-less unnamed role.
                if (ids.Length == 0)
                    return null;

                return this.Run((c, t) =>
                {
                    // PostgreSQL array equality needs the same length and the same elements in the
                    // same order, so only an exact task set matches. For example, [2, 5] finds a
                    // role holding tasks 5 and 2 but not one holding 2, 5 and 7. The lowest id
                    // wins when several roles match.
                    var existing = c.ExecuteScalar<int?>(
                        "SELECT r.Role_Id FROM Roles r WHERE r.Role_Name IS NULL"
                        + " AND ARRAY(SELECT x.Task_Id FROM RoleTasks x WHERE x.Role_Id = r.Role_Id ORDER BY x.Task_Id) = @ids ORDER BY r.Role_Id LIMIT 1",
                        new { ids }, t);
                    if (existing != null)
                        return existing;

                    // The NULL name is what makes the role unnamed, so Security_GetRoles lists it
                    // only when Include_Anonymous_Indicator is set.
                    var roleId = c.ExecuteScalar<int>("INSERT INTO Roles (Role_Name, Role_Description) VALUES (NULL, @Role_Description) RETURNING Role_Id", new { Role_Description }, t);
                    // unnest turns the id array into one row per task, which gives the new role
                    // exactly the task set the lookup compares against.
                    c.Execute("INSERT INTO RoleTasks (Role_Id, Task_Id) SELECT @roleId, unnest(@ids)", new { roleId, ids }, t);
                    return (int?)roleId;
                });
            }

            public Task Security_RemovePrivilegeAsync(int Privilege_Id) => this.ExecuteAsync("DELETE FROM Privileges WHERE Privilege_Id = @Privilege_Id", new { Privilege_Id });

            public void Security_AddPrivilege(int? Privilege_Id, int UserDirectory_Id, string Principal_Name, string PrincipalType_Code, int Role_Id, int? ApplicationGroup_Id, int? Application_Id, int? Environment_Id, string PrivilegeType_Code)
            {
                var args = new { Privilege_Id, UserDirectory_Id, Principal_Name, PrincipalType_Code, Role_Id, ApplicationGroup_Id, Application_Id, Environment_Id, PrivilegeType_Code };
                if (Privilege_Id != null)
                {
                    this.Execute(
                        "UPDATE Privileges SET UserDirectory_Id = @UserDirectory_Id, Principal_Name = @Principal_Name, PrincipalType_Code = @PrincipalType_Code, Role_Id = @Role_Id, " +
                        "ApplicationGroup_Id = @ApplicationGroup_Id, Application_Id = @Application_Id, Environment_Id = @Environment_Id, PrivilegeType_Code = @PrivilegeType_Code " +
                        "WHERE Privilege_Id = @Privilege_Id",
                        args);
                    // The update path never falls through to the insert, even when no row has that
                    // Privilege_Id.
                    return;
                }

                // With ON CONFLICT DO NOTHING, a row that would break any unique constraint on
                // Privileges is skipped without an error.
                this.Execute(
                    "INSERT INTO Privileges (UserDirectory_Id, Principal_Name, PrincipalType_Code, Role_Id, ApplicationGroup_Id, Application_Id, Environment_Id, PrivilegeType_Code) " +
                    "VALUES (@UserDirectory_Id, @Principal_Name, @PrincipalType_Code, @Role_Id, @ApplicationGroup_Id, @Application_Id, @Environment_Id, @PrivilegeType_Code) " +
                    "ON CONFLICT DO NOTHING",
                    args);
            }
        }
    }
}
