using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Web.WebApplication.Pages.Calendars;
using Privobex.Web.Controls.Layout;
using Calendar = Privobex.BuildMaster.Calendars.Calendar;

namespace Privobex.BuildMaster.Web.WebApplication.Controls.Calendars
{
    /// <summary>A tab for each calendar the user sees, linking to it; the shown calendar's tab is selected.</summary>
    internal sealed class UserCalendarTabs : UnderlinedTabs
    {
        public UserCalendarTabs(IEnumerable<Calendar> calendars, Calendar currentCalendar)
        {
            var list = calendars.ToList();
            foreach (var c in list)
                this.Add(c.Data.Calendar_Name, ViewCalendarPage.BuildUrl(c.Data.Calendar_Id), c.Data.Calendar_Id == currentCalendar?.Data.Calendar_Id);

            this.Visible = list.Count > 0;
        }
    }
}
