/*
 * Reads and writes application groups, which form a tree through a parent id. Static members of DB
 * forward each call to Context.Default, where the SQL lives, and the reads share one SELECT that
 * joins the table to itself to add the parent's name. Get-or-create matches names without regard
 * to case. When no group matches, it falls back to an insert that still yields an id if the exact
 * name already exists.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data
{
    partial class DB
    {
        /// <summary>
        /// Each static member here passes its arguments unchanged to the same-named method on
        /// Context.Default.
        /// </summary>
        public static List<ApplicationGroups> ApplicationGroups_GetApplicationGroups() => Context.Default.ApplicationGroups_GetApplicationGroups();
        public static Task<List<ApplicationGroups>> ApplicationGroups_GetApplicationGroupsAsync() => Context.Default.ApplicationGroups_GetApplicationGroupsAsync();
        public static ApplicationGroups ApplicationGroups_GetApplicationGroup(int? ApplicationGroup_Id) => Context.Default.ApplicationGroups_GetApplicationGroup(ApplicationGroup_Id);
        public static int ApplicationGroups_CreateOrUpdateApplicationGroup(int? ApplicationGroup_Id, string ApplicationGroup_Name, string ApplicationGroup_Description, int? Parent_ApplicationGroup_Id)
            => Context.Default.ApplicationGroups_CreateOrUpdateApplicationGroup(ApplicationGroup_Id, ApplicationGroup_Name, ApplicationGroup_Description, Parent_ApplicationGroup_Id);
        public static void ApplicationGroups_DeleteApplicationGroup(int ApplicationGroup_Id) => Context.Default.ApplicationGroups_DeleteApplicationGroup(ApplicationGroup_Id);
        public static int? ApplicationGroups_GetOrCreateApplicationGroup(string ApplicationGroup_Name) => Context.Default.ApplicationGroups_GetOrCreateApplicationGroup(ApplicationGroup_Name);

        partial class Context
        {
            /// <summary>
            /// The LEFT self-join keeps top-level groups, whose parent id is null, and for them
            /// Parent_ApplicationGroup_Name comes back null. Alias g is the group itself and p its
            /// parent.
            /// </summary>
            private const string GroupSelect = "SELECT g.ApplicationGroup_Id, g.ApplicationGroup_Name, g.ApplicationGroup_Description, g.Parent_ApplicationGroup_Id, p.ApplicationGroup_Name AS Parent_ApplicationGroup_Name"
                + " FROM ApplicationGroups g LEFT JOIN ApplicationGroups p ON p.ApplicationGroup_Id = g.Parent_ApplicationGroup_Id";

            public List<ApplicationGroups> ApplicationGroups_GetApplicationGroups() => this.Query<ApplicationGroups>(GroupSelect + " ORDER BY g.ApplicationGroup_Name");
            public Task<List<ApplicationGroups>> ApplicationGroups_GetApplicationGroupsAsync() => this.QueryAsync<ApplicationGroups>(GroupSelect + " ORDER BY g.ApplicationGroup_Name");
            /// <summary>
            /// Filters on the group's own id (g), not on the parent's. A null id matches no row,
            /// since a comparison with NULL is never true in SQL.
            /// </summary>
            public ApplicationGroups ApplicationGroups_GetApplicationGroup(int? ApplicationGroup_Id) => this.QueryFirst<ApplicationGroups>(GroupSelect + " WHERE g.ApplicationGroup_Id = @ApplicationGroup_Id", new { ApplicationGroup_Id });

            /// <summary>Adds the group when no id is given, else updates it; returns its id.</summary>
            public int ApplicationGroups_CreateOrUpdateApplicationGroup(int? ApplicationGroup_Id, string ApplicationGroup_Name, string ApplicationGroup_Description, int? Parent_ApplicationGroup_Id) => ApplicationGroup_Id != null
                ? this.Scalar<int>("UPDATE ApplicationGroups SET ApplicationGroup_Name = @ApplicationGroup_Name, ApplicationGroup_Description = @ApplicationGroup_Description, Parent_ApplicationGroup_Id = @Parent_ApplicationGroup_Id WHERE ApplicationGroup_Id = @ApplicationGroup_Id RETURNING ApplicationGroup_Id",
                    new { ApplicationGroup_Id, ApplicationGroup_Name, ApplicationGroup_Description, Parent_ApplicationGroup_Id })
                : this.Scalar<int>("INSERT INTO ApplicationGroups (ApplicationGroup_Name, ApplicationGroup_Description, Parent_ApplicationGroup_Id) VALUES (@ApplicationGroup_Name, @ApplicationGroup_Description, @Parent_ApplicationGroup_Id) RETURNING ApplicationGroup_Id",
                    new { ApplicationGroup_Name, ApplicationGroup_Description, Parent_ApplicationGroup_Id });

            /// <summary>Deletes the group; its applications and child groups are left without a group.</summary>
            public void ApplicationGroups_DeleteApplicationGroup(int ApplicationGroup_Id) => this.Execute("DELETE FROM ApplicationGroups WHERE ApplicationGroup_Id = @ApplicationGroup_Id", new { ApplicationGroup_Id });

            /// <summary>The id of the group of that name (any case), made if missing; null for an empty name.</summary>
            public int? ApplicationGroups_GetOrCreateApplicationGroup(string ApplicationGroup_Name)
            {
                // Null, empty and whitespace-only names return null before any query runs, so
                // callers get no group rather than a group with a blank name.
                if (string.IsNullOrWhiteSpace(ApplicationGroup_Name))
                    return null;

                // Trimming first means " Web " and "web" resolve to the same group, because the
                // lookup also lowers both sides.
                var name = ApplicationGroup_Name.Trim();
                // The lookup runs first, and the insert runs only when the lookup yields null. ON
                // CONFLICT needs a unique constraint on ApplicationGroup_Name. DO UPDATE, rather
                // than DO NOTHING, is what makes RETURNING produce the existing row's id when
                // another insert of that exact name got there first. The conflict test is
                // case-sensitive, so it does not catch a row that differs only in case.
                return this.Scalar<int?>("SELECT ApplicationGroup_Id FROM ApplicationGroups WHERE lower(ApplicationGroup_Name) = lower(@name)", new { name })
                    ?? this.Scalar<int>("INSERT INTO ApplicationGroups (ApplicationGroup_Name) VALUES (@name) ON CONFLICT (ApplicationGroup_Name) DO UPDATE SET ApplicationGroup_Name = EXCLUDED.ApplicationGroup_Name RETURNING ApplicationGroup_Id", new { name });
            }
        }
    }
}
