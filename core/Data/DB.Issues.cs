/*
 * Stores and reads BuildMaster issues: static DB methods forward to Context.Default, whose methods
 * run SQL against the Issues table and the Issues_Extended view. Reads share a filter that limits
 * rows to one application when an id is given. Writes name the release by number, which a shared
 * subquery resolves within the application. Writes are scoped by both application and issue id, so
 * an id that belongs to another application changes nothing. ClosedOn_Date is kept in step with
 * Closed_Indicator: it is set when an issue becomes closed and cleared when it reopens.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data
{
    partial class DB
    {
        public static Issues_Extended Issues_GetIssue(int? Application_Id, int? Issue_Id) => Context.Default.Issues_GetIssue(Application_Id, Issue_Id);
        public static List<Issues_Extended> Issues_GetIssues(int? Application_Id, string Release_Number) => Context.Default.Issues_GetIssues(Application_Id, Release_Number);
        public static Task<List<Issues_Extended>> Issues_GetIssuesAsync(int? Application_Id, string Release_Number) => Context.Default.Issues_GetIssuesAsync(Application_Id, Release_Number);
        /// <summary>
        /// Types are gathered across every application. Issues stored with no type (an empty
        /// Type_Text becomes NULL on save) yield a single NULL entry, which PostgreSQL sorts last
        /// in ascending order.
        /// </summary>
        public static List<IssueTypes> Issues_GetIssueTypes() => Context.Default.Issues_GetIssueTypes();
        /// <summary>
        /// Empty type and description are stored as NULL through NULLIF. ClosedOn_Date is now()
        /// only when the issue is created closed, because the CASE has no ELSE and gives NULL
        /// otherwise.
        /// </summary>
        public static int Issues_CreateIssue(int Application_Id, string Release_Number, string Type_Text, string Title_Text, string Description_Text, bool Closed_Indicator) => Context.Default.Issues_CreateIssue(Application_Id, Release_Number, Type_Text, Title_Text, Description_Text, Closed_Indicator);
        public static void Issues_UpdateIssue(int Application_Id, int? Issue_Id, string Release_Number, string Type_Text, string Title_Text, string Description_Text, bool Closed_Indicator) => Context.Default.Issues_UpdateIssue(Application_Id, Issue_Id, Release_Number, Type_Text, Title_Text, Description_Text, Closed_Indicator);
        public static void Issues_CloseIssue(int Application_Id, int? Issue_Id) => Context.Default.Issues_CloseIssue(Application_Id, Issue_Id);
        public static void Issues_ReopenIssue(int Application_Id, int? Issue_Id) => Context.Default.Issues_ReopenIssue(Application_Id, Issue_Id);
        public static void Issues_DeleteIssue(int Application_Id, int Issue_Id) => Context.Default.Issues_DeleteIssue(Application_Id, Issue_Id);

        partial class Context
        {
            /// <summary>
            /// With a null application id the first condition is true for every row, so a read such
            /// as Issues_GetIssue then matches an issue in any application.
            /// </summary>
            private const string IssuesSql = "SELECT * FROM Issues_Extended WHERE (@Application_Id::int IS NULL OR Application_Id = @Application_Id)";
            /// <summary>
            /// A scalar subquery that finds no row yields NULL. So when the application has no
            /// release with this number, or the number is null, the issue is stored with no release
            /// instead of the write failing.
            /// </summary>
            private const string ReleaseIdSql = "(SELECT Release_Id FROM Releases WHERE Application_Id = @Application_Id AND Release_Number = @Release_Number)";

            /// <summary>The issue with this id, only when it belongs to the application.</summary>
            public Issues_Extended Issues_GetIssue(int? Application_Id, int? Issue_Id) => this.QueryFirst<Issues_Extended>(IssuesSql + " AND Issue_Id = @Issue_Id", new { Application_Id, Issue_Id });

            /// <summary>The application's issues (of one release when a number is given), oldest first.</summary>
            public List<Issues_Extended> Issues_GetIssues(int? Application_Id, string Release_Number) =>
                this.Query<Issues_Extended>(IssuesSql + " AND (@Release_Number::text IS NULL OR Release_Number = @Release_Number) ORDER BY Issue_Id", new { Application_Id, Release_Number });
            /// <summary>
            /// Uses the same filter and order as Issues_GetIssues; a null release number lists all
            /// of the application's issues.
            /// </summary>
            public Task<List<Issues_Extended>> Issues_GetIssuesAsync(int? Application_Id, string Release_Number) =>
                this.QueryAsync<Issues_Extended>(IssuesSql + " AND (@Release_Number::text IS NULL OR Release_Number = @Release_Number) ORDER BY Issue_Id", new { Application_Id, Release_Number });

            /// <summary>Each type that some issue has, once.</summary>
            public List<IssueTypes> Issues_GetIssueTypes() => this.Query<IssueTypes>("SELECT DISTINCT Type_Text FROM Issues ORDER BY Type_Text");

            /// <summary>Creates a BuildMaster issue (of the release with this number, or none) and returns its id.</summary>
            public int Issues_CreateIssue(int Application_Id, string Release_Number, string Type_Text, string Title_Text, string Description_Text, bool Closed_Indicator) => this.Scalar<int>(
                "INSERT INTO Issues (Application_Id, Release_Id, Type_Text, Title_Text, Description_Text, Closed_Indicator, ClosedOn_Date)"
                + " VALUES (@Application_Id, " + ReleaseIdSql + ", NULLIF(@Type_Text, ''), @Title_Text, NULLIF(@Description_Text, ''), @Closed_Indicator, CASE WHEN @Closed_Indicator THEN now() END)"
                + " RETURNING Issue_Id",
                new { Application_Id, Release_Number, Type_Text, Title_Text, Description_Text, Closed_Indicator });

            /// <summary>
            /// The release number is resolved again on every update, so a null or unknown number
            /// detaches the issue from its release. In the ClosedOn_Date CASE, Closed_Indicator is
            /// the row's value before this update: an issue that stays open gets NULL, one that
            /// stays closed keeps its date, and one going from open to closed gets now().
            /// </summary>
            public void Issues_UpdateIssue(int Application_Id, int? Issue_Id, string Release_Number, string Type_Text, string Title_Text, string Description_Text, bool Closed_Indicator) => this.Execute(
                "UPDATE Issues SET Release_Id = " + ReleaseIdSql + ", Type_Text = NULLIF(@Type_Text, ''), Title_Text = @Title_Text, Description_Text = NULLIF(@Description_Text, ''),"
                + " ClosedOn_Date = CASE WHEN NOT @Closed_Indicator THEN NULL WHEN Closed_Indicator THEN ClosedOn_Date ELSE now() END, Closed_Indicator = @Closed_Indicator"
                + " WHERE Application_Id = @Application_Id AND Issue_Id = @Issue_Id",
                new { Application_Id, Issue_Id, Release_Number, Type_Text, Title_Text, Description_Text, Closed_Indicator });

            /// <summary>
            /// The NOT Closed_Indicator condition skips issues that are already closed, so a second
            /// close keeps the first ClosedOn_Date.
            /// </summary>
            public void Issues_CloseIssue(int Application_Id, int? Issue_Id) => this.Execute(
                "UPDATE Issues SET Closed_Indicator = TRUE, ClosedOn_Date = now() WHERE Application_Id = @Application_Id AND Issue_Id = @Issue_Id AND NOT Closed_Indicator", new { Application_Id, Issue_Id });

            /// <summary>
            /// Runs whether or not the issue is closed; either way the issue ends open with no
            /// close date.
            /// </summary>
            public void Issues_ReopenIssue(int Application_Id, int? Issue_Id) => this.Execute(
                "UPDATE Issues SET Closed_Indicator = FALSE, ClosedOn_Date = NULL WHERE Application_Id = @Application_Id AND Issue_Id = @Issue_Id", new { Application_Id, Issue_Id });

            /// <summary>
            /// Scoped by application as well as id, so passing another application's issue id
            /// deletes nothing.
            /// </summary>
            public void Issues_DeleteIssue(int Application_Id, int Issue_Id) => this.Execute("DELETE FROM Issues WHERE Application_Id = @Application_Id AND Issue_Id = @Issue_Id", new { Application_Id, Issue_Id });
        }
    }
}
