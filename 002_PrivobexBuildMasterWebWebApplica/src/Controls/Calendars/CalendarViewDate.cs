using System.Linq;
using Privobex.Web;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Controls.Calendars
{
    /// <summary>
    /// A day of a month view: the day's number (dimmed when the day is outside <c>month</c>, marked
    /// on today) and the day's entries, each in its view's colors.
    /// </summary>
    internal sealed class CalendarViewDate : Div
    {
        public CalendarViewDate(DateEntryInfo day, int month)
        {
            this.Classes.Add("calendar-date");
            if (day.Date.Month != month)
                this.Classes.Add("other-month");
            if (day.Date.Date == System.DateTime.Today)
                this.Classes.Add("today");

            this.Controls.Add(new Div(day.Date.Day.ToString()) { Class = "day-number" });
            foreach (var entry in day.Entries.OrderBy(e => e.DateRange.Start))
            {
                this.Controls.Add(new Div(entry.Text)
                {
                    Class = "calendar-entry",
                    Style = "background-color:" + (entry.View?.BackgroundColor ?? "#e4eefb") + ";color:" + (entry.View?.ForegroundColor ?? "#222") + ";",
                    Title = entry.View?.Name
                });
            }
        }
    }
}
