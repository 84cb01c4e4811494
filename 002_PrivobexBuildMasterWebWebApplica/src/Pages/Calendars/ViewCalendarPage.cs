/*
 * Main calendars page: shows the calendars visible to the current user as tabs and one month of
 * the chosen calendar. The optional CalendarId, Year and Month arguments pick which calendar and
 * month are shown. A missing calendar id falls back to the first visible calendar, and a missing
 * year or month falls back to the current one. Year and month selects feed a SimpleFilter bound to
 * the month view. An info box offering to create a calendar appears only when the user has no
 * visible calendars.
 */
using Privobex.BuildMaster.Calendars;
using Privobex.BuildMaster.Web.WebApplication.Controls.Calendars;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using System;
using System.Globalization;
using Calendar = Privobex.BuildMaster.Calendars.Calendar;
using System.Linq;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Calendars
{
    [PageTitle("Manage Calendars")]
    [CanonicalUrl("/calendars")]
    internal sealed class ViewCalendarPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        public static string BuildUrl(int? id = null, int? year = null, int? month = null)
        {
            return HttpArgumentProvider.BuildUrl<ViewCalendarPage>(
                Arg(nameof(CalendarId), id),
                Arg(nameof(Year), year),
                Arg(nameof(Month), month)
            );
        }


        [QueryStringArgument(IsOptional = true)]
        public int? CalendarId { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public int? Year { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? Month { get; set; }

        protected override void CreateChildControls()
        {
            var calendars = Calendar.EnumerateUserCalendars(UserContext.Current).ToList();

            // With no CalendarId this is the first calendar. An id outside the user's list, or an
            // empty list, gives null, and that null is passed to the month view and the tabs.
            var currentCalendar = calendars.FirstOrDefault(c => this.CalendarId == null || this.CalendarId == c.Data.Calendar_Id);

            // Year and month default separately, so Month=3 with no Year shows March of the
            // current year.
            var month = new MonthInfo(this.Year ?? MonthInfo.Current.Year, this.Month ?? MonthInfo.Current.Month);
            var hah = new CalendarMonthView(currentCalendar, month, UserContext.Current);

            // Month names come from the current culture, while the option values are the numbers 1
            // to 12.
            var ddlMonth = new Select(
                Enumerable.Range(1, 12).Select(
                    i => new Option(
                        CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(i),
                        i.ToString(),
                        i == month.Month
                    )
                )
            );
            // Offers 15 years starting at 2010; a year outside that span has no option marked
            // selected.
            var ddlYear = new Select(
                Enumerable.Range(2010, 15).Select(
                    i => new Option(
                        i.ToString(),
                        i.ToString(),
                        i == month.Year
                    )
                )
            );

            // The filter keys are the names of the Year and Month arguments, and the filter is
            // tied to the month view.
            var filters = new SimpleFilter(hah)
            {
                { "Year", ddlYear },
                { "Month", ddlMonth }
            };

            this.HeadContent.Add(filters);

            this.MainContent.Add(
                new Banner(
                    "Calendars",
                    new BannerSection("Year:", ddlYear),
                    new BannerSection("Month:", ddlMonth)
                ),
                new ContentContainer(
                    new InfoBox(
                        new P(
                            "There are no calendars visible to your account. ",
                            "Calendars are used to visualize release dates, past deployments, and other events that have occurred within BuildMaster."
                        ),
                        new ActionButtonContainer(
                            new OpenModalButtonLink(EditCalendarPage.BuildUrl(), "Create Calendar")
                            {
                                Visible = !WebUserContext.IsAnonymous
                            }
                        )
                    )
                    {
                        // Shown only when the user can see no calendars; the create button inside
                        // is also hidden from anonymous users.
                        Visible = calendars.Count == 0
                    },
                    new UserCalendarTabs(calendars, currentCalendar),
                    hah
                )
            );
        }
        /// <summary>
        /// Empty; the page shows only the calendars that EnumerateUserCalendars returns for the
        /// current user.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }

        protected override void AddSideBySideResources()
        {
            // The base stylesheet is always included, and dark mode adds a second one after it.
            this.IncludeClientResource(new StylesheetResource("/pages/calendars/viewcalendarpage.cs.css"));

            if (this.IsDarkModeEnabled)
                this.IncludeClientResource(new StylesheetResource("/pages/calendars/viewcalendarpage.cs.darkmode.css"));
        }
    }
}
