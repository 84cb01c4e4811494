using System;
using System.Collections.Generic;
using System.Globalization;
using Privobex.BuildMaster.Calendars;

namespace Privobex.BuildMaster.Web.WebApplication.Controls.Calendars
{
    /// <summary>A day cell of a month view: its place in the grid (week row, day column), its date and the entries on it.</summary>
    internal sealed class DateEntryInfo
    {
        public DateEntryInfo(int week, int day, DateTime date)
        {
            this.Week = week;
            this.Day = day;
            this.Date = date;
        }

        public int Week { get; }
        public int Day { get; }
        public DateTime Date { get; }
        public string DayName => CultureInfo.CurrentCulture.DateTimeFormat.GetDayName(this.Date.DayOfWeek);
        public List<CalendarEntry> Entries { get; } = new List<CalendarEntry>();
    }
}
