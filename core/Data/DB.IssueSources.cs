/*
 * Reads and writes issue source rows: each static DB method forwards to the same-named method on
 * Context.Default, which runs one SQL statement through the context's query helpers. Single
 * sources are read by id, and lists by application through a filter that matches a source to an
 * application directly, through the application's group, or as a source for all applications. The
 * same filter text is embedded in the pull-recording update, so changing it changes which sources
 * a pull stamps as well as which sources are listed.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data
{
    partial class DB
    {
        /// <summary>
        /// Each static member only forwards to the shared default context, so the Context methods
        /// below hold the behaviour.
        /// </summary>
        public static IssueSources_Extended IssueSources_GetIssueSource(int? IssueSource_Id) => Context.Default.IssueSources_GetIssueSource(IssueSource_Id);
        public static Task<IssueSources_Extended> IssueSources_GetIssueSourceAsync(int? IssueSource_Id) => Context.Default.IssueSources_GetIssueSourceAsync(IssueSource_Id);
        public static List<IssueSources_Extended> IssueSources_GetIssueSources(int? Application_Id = null) => Context.Default.IssueSources_GetIssueSources(Application_Id);
        public static Task<List<IssueSources_Extended>> IssueSources_GetIssueSourcesAsync(int? Application_Id = null) => Context.Default.IssueSources_GetIssueSourcesAsync(Application_Id);
        /// <summary>
        /// A null id chooses the INSERT, which ignores the id; otherwise the UPDATE overwrites the
        /// name, the configuration and both scope columns, so passing null for Application_Id or
        /// ApplicationGroup_Id clears that column on an existing source.
        /// </summary>
        public static int IssueSources_CreateOrUpdateIssueSource(string IssueSource_Name, int? Application_Id, int? ApplicationGroup_Id, string IssueSource_Configuration, int? IssueSource_Id = null) => Context.Default.IssueSources_CreateOrUpdateIssueSource(IssueSource_Name, Application_Id, ApplicationGroup_Id, IssueSource_Configuration, IssueSource_Id);
        public static void IssueSources_DeleteIssueSource(int IssueSource_Id) => Context.Default.IssueSources_DeleteIssueSource(IssueSource_Id);
        /// <summary>
        /// With an id, only that source is stamped; without one, the subquery reuses the listing
        /// filter, so Application_Id 5 stamps every source the listing would return for 5, and a
        /// null Application_Id stamps all sources. A null error text stores null, which marks a
        /// pull without error.
        /// </summary>
        public static Task IssueSources_RecordPullAsync(int? IssueSource_Id, int? Application_Id, string Last_Error_Text) => Context.Default.IssueSources_RecordPullAsync(IssueSource_Id, Application_Id, Last_Error_Text);

        partial class Context
        {
            /// <summary>
            /// Reads the extended view rather than the table, matching a single id.
            /// </summary>
            private const string IssueSourceSql = "SELECT * FROM IssueSources_Extended WHERE IssueSource_Id = @IssueSource_Id";

            /// <summary>
            /// Every issue source, or those that apply to the application when one is given: its own, its
            /// group's, and those for all applications.
            /// </summary>
            private const string IssueSourcesSql = "SELECT * FROM IssueSources_Extended s WHERE @Application_Id::int IS NULL"
                + " OR s.Application_Id = @Application_Id"
                + " OR (s.Application_Id IS NULL AND (s.ApplicationGroup_Id IS NULL OR s.ApplicationGroup_Id = (SELECT ApplicationGroup_Id FROM Applications WHERE Application_Id = @Application_Id)))"
                + " ORDER BY s.IssueSource_Name";

            /// <summary>
            /// A null id compares as unknown in SQL, so no row matches it.
            /// </summary>
            public IssueSources_Extended IssueSources_GetIssueSource(int? IssueSource_Id) => this.QueryFirst<IssueSources_Extended>(IssueSourceSql, new { IssueSource_Id });
            public Task<IssueSources_Extended> IssueSources_GetIssueSourceAsync(int? IssueSource_Id) => this.QueryFirstAsync<IssueSources_Extended>(IssueSourceSql, new { IssueSource_Id });
            /// <summary>
            /// Example: for application 5 in group 2, the filter keeps sources with Application_Id
            /// 5, plus sources with no application whose group is null or 2. A source for
            /// application 7 is left out, and so is a source with no application and group 3. The
            /// ::int cast gives the parameter a type, so the null test still works when no
            /// application id is passed.
            /// </summary>
            public List<IssueSources_Extended> IssueSources_GetIssueSources(int? Application_Id = null) => this.Query<IssueSources_Extended>(IssueSourcesSql, new { Application_Id });
            public Task<List<IssueSources_Extended>> IssueSources_GetIssueSourcesAsync(int? Application_Id = null) => this.QueryAsync<IssueSources_Extended>(IssueSourcesSql, new { Application_Id });

            /// <summary>Saves the issue source (a new one when no id is given) and returns its id.</summary>
            public int IssueSources_CreateOrUpdateIssueSource(string IssueSource_Name, int? Application_Id, int? ApplicationGroup_Id, string IssueSource_Configuration, int? IssueSource_Id = null) => this.Scalar<int>(
                IssueSource_Id == null
                    ? "INSERT INTO IssueSources (IssueSource_Name, Application_Id, ApplicationGroup_Id, IssueSource_Configuration) VALUES (@IssueSource_Name, @Application_Id, @ApplicationGroup_Id, @IssueSource_Configuration) RETURNING IssueSource_Id"
                    : "UPDATE IssueSources SET IssueSource_Name = @IssueSource_Name, Application_Id = @Application_Id, ApplicationGroup_Id = @ApplicationGroup_Id, IssueSource_Configuration = @IssueSource_Configuration"
                      + " WHERE IssueSource_Id = @IssueSource_Id RETURNING IssueSource_Id",
                new { IssueSource_Name, Application_Id, ApplicationGroup_Id, IssueSource_Configuration, IssueSource_Id });

            /// <summary>
            /// Records a pull (now, with its error or none) on the issue source, or on every source that applies to
            /// the application (every source when neither is given).
            /// </summary>
            public Task IssueSources_RecordPullAsync(int? IssueSource_Id, int? Application_Id, string Last_Error_Text) => this.ExecuteAsync(
                "UPDATE IssueSources SET Last_Pull_Date = now(), Last_Error_Text = @Last_Error_Text WHERE (@IssueSource_Id::int IS NOT NULL AND IssueSource_Id = @IssueSource_Id)"
                + " OR (@IssueSource_Id::int IS NULL AND IssueSource_Id IN (SELECT IssueSource_Id FROM (" + IssueSourcesSql + ") a))",
                new { IssueSource_Id, Application_Id, Last_Error_Text });

            /// <summary>
            /// Deletes by id alone, with no application check, unlike issue deletion.
            /// </summary>
            public void IssueSources_DeleteIssueSource(int IssueSource_Id) => this.Execute("DELETE FROM IssueSources WHERE IssueSource_Id = @IssueSource_Id", new { IssueSource_Id });
        }
    }
}
