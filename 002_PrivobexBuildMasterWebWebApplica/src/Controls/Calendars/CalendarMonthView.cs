/*
 * Renders one month of a calendar as a table of whole weeks. It collects entries from every item
 * of every calendar view and places each entry in each day cell whose date it falls on.
 * InitializeAsync does the work after the base initialization. With no calendar it adds nothing;
 * with no views it shows a warning linking to view management. Otherwise it builds the grid from
 * GetDateInfo and wraps it with a heading, previous/next month links and a legend. Weeks start on
 * the current culture's first weekday, so days from the neighbouring months fill the first and
 * last rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Calendars;
using Calendar = Privobex.BuildMaster.Calendars.Calendar;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Calendars;
using Privobex.BuildMaster.Web.WebApplication.Pages.Calendars;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Controls.Calendars
{
    internal sealed class CalendarMonthView : Div
    {
        private const int DaysInWeek = 7;

        public CalendarMonthView(Calendar c, MonthInfo month, UserContext userContext)
        {
            this.Classes.Add("calendar-month-view");

            this.Calendar = c;
            this.Month = month;
            this.UserContext = userContext;
        }

        public MonthInfo Month { get; }
        public Calendar Calendar { get; }
        public UserContext UserContext { get; }
        /// <summary>
        /// Recomputed from Month on every access, so it always spans exactly the displayed month.
        /// </summary>
        public DateRange Range => DateRange.FromMonth(this.Month.Year, this.Month.Month);
        /// <summary>
        /// Depends on the current culture, so the same month can lay out differently for different
        /// users.
        /// </summary>
        public DayOfWeek FirstDayOfWeek => CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;

        protected override async Task InitializeAsync()
        {
            await base.InitializeAsync();

            if (this.Calendar == null)
                return;

            // Controls the visibility of the "Manage Views" button, the separator and the "edit
            // details" link, and is passed on to the legend.
            bool manageable = Calendar.IsManangeableByUser(this.UserContext);

            if (this.Calendar.Views.Count == 0)
            {
                this.Controls.Add(
                    InfoBox.Warning(
                        new P("The " + this.Calendar.Data.Calendar_Name + " calendar has no associated views."),
                        new ActionButtonContainer(
                            new ButtonLink(CalendarViewsPage.BuildUrl(this.Calendar.Data.Calendar_Id), "Manage Views")
                            {
                                Visible = manageable
                            }
                        )
                    )
                );
                return;
            }

            var dates = this.GetDateInfo();
            // Flattens views into their items and items into entries, asking each item for entries
            // within the month Range using the configuration of the view that owns it.
            var entries = this.Calendar.Views
                .Select(v => new { View = v, ViewItems = v.GetViewItems() })
                .SelectMany(a => a.ViewItems, (a, vi) => new { a.View, ViewItem = vi })
                .SelectMany(a => a.ViewItem.GetEntries(a.View.Configuration, this.Range), (a, e) => e)
                .ToList();

            // Day names come from the first seven generated dates, so the header follows
            // FirstDayOfWeek order and matches the columns below.
            var tbl = new Table(new Tr(dates.Take(DaysInWeek).Select(d => new Th(d.DayName)))) { Class = "calendar" };

            // Grouping in-memory data keeps the order in which the keys first appear and the order
            // of elements within each group, so each group is one row of seven days in column
            // order.
            var weeks = from d in dates
                        group d by d.Week into w
                        select w;

            foreach (var week in weeks)
            {
                var tr = new Tr();

                foreach (var day in week)
                {
                    // Every entry is tested against every displayed day, so an entry spanning
                    // several days is added to each of them.
                    foreach (var entry in entries)
                    {
                        if (entry.DateRange.OccursOnDate(day.Date))
                            day.Entries.Add(entry);
                    }

                    // The cell receives the displayed month number along with the day, since the
                    // grid also contains days from adjacent months.
                    tr.Controls.Add(new Td(new CalendarViewDate(day, this.Month.Month)));
                }

                tbl.Controls.Add(tr);
            }

            this.Controls.Add(
                new TitledContainer(
                    new TitledContainerHeading(
                        this.Calendar.Data.Calendar_Name + " Calendar",
                        new ActionButtonContainer(
                            new A(ViewCalendarPage.BuildUrl(this.Calendar.Data.Calendar_Id, null, null), "today"),
                            new Span(" | ") { Visible = manageable },
                            new ModalHyperLink(EditCalendarPage.BuildUrl(this.Calendar.Data.Calendar_Id, null), "edit details") { Visible = manageable }
                        )
                    ),
                    new Table(new Tr(
                        new Td(new A(ViewCalendarPage.BuildUrl(this.Calendar.Data.Calendar_Id, this.Month.Previous.Year, this.Month.Previous.Month) + "#month-heading", "<"))
                        {
                            Class = "previous-month"
                        },
                        new Td(this.Month)
                        {
                            Class = "month-name"
                        },
                        new Td(new A(ViewCalendarPage.BuildUrl(this.Calendar.Data.Calendar_Id, this.Month.Next.Year, this.Month.Next.Month) + "#month-heading", ">"))
                        {
                            Class = "next-month"
                        }
                    ))
                    {
                        ID = "month-heading"
                    },
                    tbl,
                    new TwoColumnContainer(
                        new CalendarViewLegend(this.Calendar, manageable),
                        new Div(
                            new ActionButtonContainer(
                                new ButtonLink(ManageCalendarsPage.BuildUrl(), "Manage Calendars")
                            )
                        )
                        {
                            Class = "manage-calendars-container"
                        }
                    )
                )
            );
        }

        /// <summary>
        /// Builds weekCount × 7 consecutive dates, each tagged with its week and column index.
        /// </summary>
        private List<DateEntryInfo> GetDateInfo()
        {
            var range = this.Range;
            // Days between the start of the week and the 1st; adding 7 keeps the value
            // non-negative before the modulo. With Monday (1) as the first weekday and the month
            // starting on Sunday (0): (0 - 1 + 7) % 7 = 6.
            int firstWeekOffset = ((int)this.Range.Start.DayOfWeek - (int)this.FirstDayOfWeek + DaysInWeek) % DaysInWeek;
            // Ceiling of (offset + days in month) / 7 with a minimum of five rows. Offset 3 with
            // 31 days: 40 / 7 = 5; offset 6 with 31 days: 43 / 7 = 6; a 28-day February with
            // offset 0 gives 4, raised to 5.
            int weekCount = Math.Max(5, (firstWeekOffset + DateTime.DaysInMonth(this.Month.Year, this.Month.Month) + DaysInWeek - 1) / DaysInWeek);

            var dates =
                from w in Enumerable.Range(0, weekCount)
                from d in Enumerable.Range(0, DaysInWeek)
                let a = new { week = w, day = d, index = w * DaysInWeek + d }
                let date = range.Start.Date.AddDays(-1 * firstWeekOffset + a.index)
                select new DateEntryInfo(a.week, a.day, date);

            return dates.ToList();
        }
    }
}
