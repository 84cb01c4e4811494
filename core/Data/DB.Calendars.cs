/*
 * Reads and writes calendars, their views, and the dated entries a calendar view shows, in a
 * PostgreSQL database. The static DB methods pass their arguments to Context.Default, whose
 * instance methods hold the SQL and run it through the context's Query, QueryMultiple, Scalar and
 * Execute helpers. Calendars and views are each created or updated by one method, chosen by
 * whether an id is passed, and the id comes back from RETURNING. The three CalendarViews_Get
 * methods fetch past executions, scheduled promotions and release targets for a time range. Each
 * narrows its rows by optional filters, where null means no limit, and orders them by start time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data
{
    partial class DB
    {
        public static partial class Outputs
        {
            /// <summary>
            /// Holds both result sets of one QueryMultiple call: calendars first, then views. This
            /// matches the order of the SELECT statements that fill it.
            /// </summary>
            public sealed class Calendars_GetCalendars
            {
                /// <summary>
                /// Every calendar row the query read, or for Calendars_GetCalendar only the rows
                /// with the requested id.
                /// </summary>
                public List<Tables.Calendars> Calendars { get; set; }
                /// <summary>
                /// Views read by the same call. The lists are not nested, so each row's Calendar_Id
                /// is what ties it to a calendar in Calendars.
                /// </summary>
                public List<CalendarViews> CalendarViews { get; set; }
            }
        }

        /// <summary>
        /// Each static method here passes its arguments unchanged to the same-named method on
        /// Context.Default.
        /// </summary>
        public static Outputs.Calendars_GetCalendars Calendars_GetCalendars() => Context.Default.Calendars_GetCalendars();
        /// <summary>
        /// Fills the same output shape as Calendars_GetCalendars, but both statements filter on the
        /// one Calendar_Id, so an unknown id yields two empty lists.
        /// </summary>
        public static Outputs.Calendars_GetCalendars Calendars_GetCalendar(int Calendar_Id) => Context.Default.Calendars_GetCalendar(Calendar_Id);
        /// <summary>
        /// A non-null Calendar_Id runs an UPDATE that also stamps ModifiedOn_Date with the
        /// database's now(). A null one runs an INSERT, which does not set ModifiedOn_Date. Either
        /// way the id comes from the statement's RETURNING clause.
        /// </summary>
        public static int Calendars_CreateOrUpdateCalendar(string Calendar_Name, string CalendarType_Code, string Principal_Name, int? Calendar_Id) => Context.Default.Calendars_CreateOrUpdateCalendar(Calendar_Name, CalendarType_Code, Principal_Name, Calendar_Id);
        public static void Calendars_DeleteCalendar(int Calendar_Id) => Context.Default.Calendars_DeleteCalendar(Calendar_Id);
        public static void Calendars_DeleteCalendarView(int? CalendarView_Id) => Context.Default.Calendars_DeleteCalendarView(CalendarView_Id);
        /// <summary>
        /// When CalendarView_Id is given, the UPDATE must match both it and Calendar_Id, so a view
        /// id that belongs to another calendar changes no row. Only the configuration text is
        /// rewritten. With a null id, the view is inserted under Calendar_Id.
        /// </summary>
        public static int CalendarViews_CreateOrUpdateCalendarView(int Calendar_Id, string CalendarView_Configuration, int? CalendarView_Id) => Context.Default.CalendarViews_CreateOrUpdateCalendarView(Calendar_Id, CalendarView_Configuration, CalendarView_Id);
        /// <summary>
        /// An execution counts when it starts before End_Date and its End_Date (or its Start_Date
        /// while it has none) is at or after Start_Date. Example, range 10:00 to 12:00: a run from
        /// 09:00 to 10:30 is kept, since 09:00 &lt; 12:00 and 10:30 &gt;= 10:00. A run started at
        /// 08:00 with no end is dropped, since 08:00 &lt; 10:00. The pipeline comes from the build,
        /// else the release; the stage comes from the target execution, else the deployment
        /// execution. Both are compared case-insensitively. Inner joins drop executions without an
        /// application or environment.
        /// </summary>
        public static List<CalendarViews_Entries> CalendarViews_GetPastDeployments(DateTime Start_Date, DateTime End_Date, int? Application_Id, string Pipeline_Name, string PipelineStage_Name, int? Environment_Id)
            => Context.Default.CalendarViews_GetPastDeployments(Start_Date, End_Date, Application_Id, Pipeline_Name, PipelineStage_Name, Environment_Id);
        /// <summary>
        /// Uses a half-open range: PromoteOn_Date must be at or after Start_Date and before
        /// End_Date. It is returned as the entry's Start_Date, and no End_Date column is selected.
        /// Inner joins to the build, release and application drop any promotion missing one. The
        /// pipeline filter uses the build's pipeline, else the release's; the stage filter uses the
        /// promotion's own stage name.
        /// </summary>
        public static List<CalendarViews_Entries> CalendarViews_GetScheduledDeployments(DateTime Start_Date, DateTime End_Date, int? Application_Id, string Pipeline_Name, string PipelineStage_Name)
            => Context.Default.CalendarViews_GetScheduledDeployments(Start_Date, End_Date, Application_Id, Pipeline_Name, PipelineStage_Name);
        /// <summary>
        /// Unions two sources, both limited to releases with ReleaseStatus_Code 'A'. One is each
        /// release's single Target_Date as a point, with End_Date and Target_Name NULL; the other
        /// is each named ReleaseTargetDates range. The NULL casts give the first branch's empty
        /// columns the types the second branch supplies. The combined rows then take the same
        /// overlap test as past deployments, so a point target is kept when Start_Date &lt;= it
        /// &lt; End_Date. The pipeline filter here checks only the release's pipeline.
        /// </summary>
        public static List<CalendarViews_Entries> CalendarViews_GetReleaseTargets(DateTime Start_Date, DateTime End_Date, int? Application_Id, string Pipeline_Name)
            => Context.Default.CalendarViews_GetReleaseTargets(Start_Date, End_Date, Application_Id, Pipeline_Name);

        partial class Context
        {
            /// <summary>
            /// Shared column list. Callers append their own WHERE and ORDER BY, so a column added
            /// here shows up in both calendar reads.
            /// </summary>
            private const string CalendarSelect = "SELECT Calendar_Id, Calendar_Name, CalendarType_Code, Principal_Name, ModifiedBy_User_Name, ModifiedOn_Date FROM Calendars";
            /// <summary>
            /// The view's configuration is stored and returned as one text column; nothing in these
            /// queries reads inside it.
            /// </summary>
            private const string CalendarViewSelect = "SELECT CalendarView_Id, Calendar_Id, CalendarView_Configuration FROM CalendarViews";

            /// <summary>
            /// Sends two statements in one batch and reads the grids in that same order, so
            /// swapping the two Read calls would map rows to the wrong type. Calendars come back by
            /// name. Views are grouped by Calendar_Id and, within a calendar, ordered by
            /// CalendarView_Id.
            /// </summary>
            public Outputs.Calendars_GetCalendars Calendars_GetCalendars() => this.QueryMultiple(
                CalendarSelect + " ORDER BY Calendar_Name;" + CalendarViewSelect + " ORDER BY Calendar_Id, CalendarView_Id",
                null,
                g => new Outputs.Calendars_GetCalendars
                {
                    Calendars = g.Read<Tables.Calendars>().ToList(),
                    CalendarViews = g.Read<CalendarViews>().ToList()
                });

            /// <summary>The calendar and its views in the order they were made.</summary>
            public Outputs.Calendars_GetCalendars Calendars_GetCalendar(int Calendar_Id) => this.QueryMultiple(
                CalendarSelect + " WHERE Calendar_Id = @Calendar_Id;" + CalendarViewSelect + " WHERE Calendar_Id = @Calendar_Id ORDER BY CalendarView_Id",
                new { Calendar_Id },
                g => new Outputs.Calendars_GetCalendars
                {
                    Calendars = g.Read<Tables.Calendars>().ToList(),
                    CalendarViews = g.Read<CalendarViews>().ToList()
                });

            /// <summary>Adds the calendar when no id is given, else updates it; returns its id.</summary>
            public int Calendars_CreateOrUpdateCalendar(string Calendar_Name, string CalendarType_Code, string Principal_Name, int? Calendar_Id) => Calendar_Id != null
                ? this.Scalar<int>("UPDATE Calendars SET Calendar_Name = @Calendar_Name, CalendarType_Code = @CalendarType_Code, Principal_Name = @Principal_Name, ModifiedOn_Date = now() WHERE Calendar_Id = @Calendar_Id RETURNING Calendar_Id",
                    new { Calendar_Name, CalendarType_Code, Principal_Name, Calendar_Id })
                : this.Scalar<int>("INSERT INTO Calendars (Calendar_Name, CalendarType_Code, Principal_Name) VALUES (@Calendar_Name, @CalendarType_Code, @Principal_Name) RETURNING Calendar_Id",
                    new { Calendar_Name, CalendarType_Code, Principal_Name });

            /// <summary>Deletes the calendar with its views.</summary>
            public void Calendars_DeleteCalendar(int Calendar_Id) => this.Execute("DELETE FROM Calendars WHERE Calendar_Id = @Calendar_Id", new { Calendar_Id });
            /// <summary>
            /// The id is matched with "=", so a null CalendarView_Id deletes nothing: in SQL, a
            /// comparison with NULL is never true.
            /// </summary>
            public void Calendars_DeleteCalendarView(int? CalendarView_Id) => this.Execute("DELETE FROM CalendarViews WHERE CalendarView_Id = @CalendarView_Id", new { CalendarView_Id });

            /// <summary>Adds the view to the calendar when no id is given, else replaces its configuration; returns its id.</summary>
            public int CalendarViews_CreateOrUpdateCalendarView(int Calendar_Id, string CalendarView_Configuration, int? CalendarView_Id) => CalendarView_Id != null
                ? this.Scalar<int>("UPDATE CalendarViews SET CalendarView_Configuration = @CalendarView_Configuration WHERE CalendarView_Id = @CalendarView_Id AND Calendar_Id = @Calendar_Id RETURNING CalendarView_Id",
                    new { Calendar_Id, CalendarView_Configuration, CalendarView_Id })
                : this.Scalar<int>("INSERT INTO CalendarViews (Calendar_Id, CalendarView_Configuration) VALUES (@Calendar_Id, @CalendarView_Configuration) RETURNING CalendarView_Id",
                    new { Calendar_Id, CalendarView_Configuration });

            /// <summary>
            /// Executions to an environment that overlap the range, limited to the application,
            /// pipeline, stage and environment given (a null one is no limit).
            /// </summary>
            public List<CalendarViews_Entries> CalendarViews_GetPastDeployments(DateTime Start_Date, DateTime End_Date, int? Application_Id, string Pipeline_Name, string PipelineStage_Name, int? Environment_Id) => this.Query<CalendarViews_Entries>(
                "SELECT e.Start_Date, e.End_Date, e.Application_Id, a.Application_Name, e.Release_Id, r.Release_Number, e.Build_Id, b.Build_Number, e.Execution_Id, e.ExecutionStatus_Code,"
                + " en.Environment_Name, COALESCE(t.PipelineStage_Name, s.PipelineStage_Name) AS PipelineStage_Name"
                + " FROM Executions e JOIN Applications a ON a.Application_Id = e.Application_Id JOIN Environments en ON en.Environment_Id = e.Environment_Id"
                + " LEFT JOIN Releases r ON r.Release_Id = e.Release_Id LEFT JOIN Builds b ON b.Build_Id = e.Build_Id"
                + " LEFT JOIN PipelineStageTargetExecutions t ON t.Execution_Id = e.Execution_Id LEFT JOIN PipelineStageDeploymentExecutions s ON s.Execution_Id = e.Execution_Id"
                + " WHERE e.Start_Date < @End_Date AND COALESCE(e.End_Date, e.Start_Date) >= @Start_Date"
                + " AND (@Application_Id::int IS NULL OR e.Application_Id = @Application_Id) AND (@Environment_Id::int IS NULL OR e.Environment_Id = @Environment_Id)"
                + " AND (@Pipeline_Name::text IS NULL OR lower(COALESCE(b.Pipeline_Name, r.Pipeline_Name)) = lower(@Pipeline_Name::text))"
                + " AND (@PipelineStage_Name::text IS NULL OR lower(COALESCE(t.PipelineStage_Name, s.PipelineStage_Name)) = lower(@PipelineStage_Name::text))"
                + " ORDER BY e.Start_Date",
                new { Start_Date, End_Date, Application_Id, Pipeline_Name, PipelineStage_Name, Environment_Id });

            /// <summary>Promotions scheduled within the range, limited like the past deployments.</summary>
            public List<CalendarViews_Entries> CalendarViews_GetScheduledDeployments(DateTime Start_Date, DateTime End_Date, int? Application_Id, string Pipeline_Name, string PipelineStage_Name) => this.Query<CalendarViews_Entries>(
                "SELECT p.PromoteOn_Date AS Start_Date, r.Application_Id, a.Application_Name, r.Release_Id, r.Release_Number, b.Build_Id, b.Build_Number, p.PipelineStage_Name"
                + " FROM ScheduledPromotions p JOIN Builds b ON b.Build_Id = p.Build_Id JOIN Releases r ON r.Release_Id = b.Release_Id JOIN Applications a ON a.Application_Id = r.Application_Id"
                + " WHERE p.PromoteOn_Date >= @Start_Date AND p.PromoteOn_Date < @End_Date"
                + " AND (@Application_Id::int IS NULL OR r.Application_Id = @Application_Id)"
                + " AND (@Pipeline_Name::text IS NULL OR lower(COALESCE(b.Pipeline_Name, r.Pipeline_Name)) = lower(@Pipeline_Name::text))"
                + " AND (@PipelineStage_Name::text IS NULL OR lower(p.PipelineStage_Name) = lower(@PipelineStage_Name::text))"
                + " ORDER BY p.PromoteOn_Date",
                new { Start_Date, End_Date, Application_Id, Pipeline_Name, PipelineStage_Name });

            /// <summary>Active releases' target dates and named target ranges that overlap the range.</summary>
            public List<CalendarViews_Entries> CalendarViews_GetReleaseTargets(DateTime Start_Date, DateTime End_Date, int? Application_Id, string Pipeline_Name) => this.Query<CalendarViews_Entries>(
                "SELECT x.* FROM ("
                + " SELECT r.Target_Date AS Start_Date, NULL::timestamptz AS End_Date, r.Application_Id, a.Application_Name, r.Release_Id, r.Release_Number, NULL::text AS Target_Name, r.Pipeline_Name"
                + " FROM Releases r JOIN Applications a ON a.Application_Id = r.Application_Id WHERE r.Target_Date IS NOT NULL AND r.ReleaseStatus_Code = 'A'"
                + " UNION ALL"
                + " SELECT t.Start_Date, t.End_Date, r.Application_Id, a.Application_Name, r.Release_Id, r.Release_Number, t.Target_Name, r.Pipeline_Name"
                + " FROM ReleaseTargetDates t JOIN Releases r ON r.Release_Id = t.Release_Id JOIN Applications a ON a.Application_Id = r.Application_Id WHERE r.ReleaseStatus_Code = 'A'"
                + ") x WHERE x.Start_Date < @End_Date AND COALESCE(x.End_Date, x.Start_Date) >= @Start_Date"
                + " AND (@Application_Id::int IS NULL OR x.Application_Id = @Application_Id)"
                + " AND (@Pipeline_Name::text IS NULL OR lower(x.Pipeline_Name) = lower(@Pipeline_Name::text))"
                + " ORDER BY x.Start_Date",
                new { Start_Date, End_Date, Application_Id, Pipeline_Name });
        }
    }
}
