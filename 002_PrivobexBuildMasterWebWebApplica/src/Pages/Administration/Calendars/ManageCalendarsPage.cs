/*
 * Renders the calendar administration page, which groups the calendars the current user may manage
 * into Global, Application and Project sections. The calendars are fetched once and bucketed by
 * type with a lookup. Each bucket goes to a private CalendarList control, which builds a titled
 * table with edit, views and delete links.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Calendars;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Calendars;
using Privobex.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Calendars
{
    [PageTitle("Manage Calendars")]
    [CanonicalUrl("/administration/calendars")]
    internal sealed class ManageCalendarsPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ManageCalendarsPage>();

        protected override void CreateChildControls()
        {
            var userContext = UserContext.Current;

            var calendars = Calendar.EnumerateCalendarsManageableByUser(userContext);
            // Indexing a lookup with a type that has no calendars returns an empty sequence
            // instead of throwing, so each of the three sections gets a collection, which may be
            // empty.
            var calendarsByType = calendars.ToLookup(c => c.Type);

            this.MainContent.Add(
                new SimpleAdministrationBanner("Manage Calendars"),
                new ContentContainer(
                    new CalendarList(CalendarType.Global, calendarsByType[CalendarType.Global], userContext),
                    new CalendarList(CalendarType.Application, calendarsByType[CalendarType.Application], userContext),
                    new CalendarList(CalendarType.Project, calendarsByType[CalendarType.Project], userContext)
                )
            );
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {
        }

        protected override void AddSideBySideResources() => this.IncludeClientResource(new StylesheetResource("/pages/calendars/admin/managecalendarspage.cs.css"));

        /// <summary>
        /// Private control that renders one calendar type as a titled section, and all of the
        /// building happens in its constructor.
        /// </summary>
        private sealed class CalendarList : Div
        {
            public CalendarList(CalendarType type, IEnumerable<Calendar> calendars, UserContext userContext)
            {
                this.Classes.Add("calendar-list");

                // The global-calendar permission is computed once per list, and it only affects
                // the create link below.
                var canManageGlobal = userContext.CanPerformTask(BuildMasterSecuredTask.ManageGlobalCalendars);

                // The create link is visible only to a signed-in user on the Global list who can
                // manage global calendars, so the Application and Project lists never show it. In
                // each row, the name opens the edit modal and the view count links to the views
                // page only when the user can manage that calendar; otherwise both appear as plain
                // text. The trailing message row is visible only when the calendar sequence is
                // empty.
                this.Controls.Add(
                    new TitledContainer(
                        new TitledContainerHeading(
                            type.ToString(),
                            new ActionButtonContainer(
                                new ModalHyperLink(EditCalendarPage.BuildUrl(type: type), "create")
                                {
                                    Visible = !WebUserContext.IsAnonymous && (type == CalendarType.Global && canManageGlobal)
                                }
                            )
                        ),
                        new StyledTable(
                            new StyledTableHeaderRow("Name", "Principal", "Views", "Last Modified", ""),
                            from c in calendars
                            select new StyledTableRow(
                                c.IsManangeableByUser(userContext) ? (ISimpleControl)new ModalHyperLink(EditCalendarPage.BuildUrl(calendarId: c.Data.Calendar_Id), c.Data.Calendar_Name) : new Span(c.Data.Calendar_Name),
                                c.Data.Principal_Name,
                                c.IsManangeableByUser(userContext) ? (ISimpleControl)new A(CalendarViewsPage.BuildUrl(c.Data.Calendar_Id), $"{c.Views.Count} views") : new Span($"{c.Views.Count} views"),
                                WUtil.FormatFriendlyUserActionTime(c.Data.ModifiedBy_User_Name, c.Data.ModifiedOn_Date),
                                new ActionButtonContainer(
                                    new SmallDeleteButton
                                    {
                                        Href = DeleteCalendarPage.BuildUrl(c.Data.Calendar_Id)
                                    }
                                )
                            ),
                            new StyledTableRow(new StyledTableCell("There are no calendars in this context.") { ColumnSpan = 4 }) { Visible = !calendars.Any() }
                        )
                    )
                );
            }
        }
    }
}
