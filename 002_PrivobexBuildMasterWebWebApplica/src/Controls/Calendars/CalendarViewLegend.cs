/*
 * Renders the calendar's views as a list of labels, each colored like the day entries of that
 * view, with the same fallback colors CalendarViewDate uses when a view has none.
 */
using System.Linq;
using Privobex.BuildMaster.Calendars;
using Privobex.Web.Controls.SimpleHtml;
using Calendar = Privobex.BuildMaster.Calendars.Calendar;

namespace Privobex.BuildMaster.Web.WebApplication.Controls.Calendars
{
    /// <summary>The calendar's views, each shown in its colors (marked editable when the user may manage them).</summary>
    internal sealed class CalendarViewLegend : Div
    {
        public CalendarViewLegend(Calendar calendar, bool manageable)
        {
            this.Classes.Add("calendar-legend");
            this.Controls.Add(new Ul(calendar.Views.Select(v => new Li(new Span(v.Name)
            {
                Class = "calendar-entry",
                Style = "background-color:" + (v.BackgroundColor ?? "#e4eefb") + ";color:" + (v.ForegroundColor ?? "#222") + ";"
            }))));
            // Being manageable only adds a CSS class here; the list itself is the same either way.
            if (manageable)
                this.Classes.Add("manageable");
        }
    }
}
