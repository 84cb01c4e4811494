/*
 * Builds the page that lists the views of one calendar, chosen by the CalendarId query-string
 * argument. The calendar is loaded first, and the request fails with 404 when it is missing or
 * with 403 when the current user cannot manage it. Each view becomes a table row with a coloured
 * CalendarViewBlock that opens the edit modal, the scope columns from CalendarScopeDescription,
 * and a delete button. Edit and delete links name a view by its position in cal.Views, so the row
 * counter must advance in step with the enumeration.
 */
using System.Linq;
using System.Web;
using Privobex.BuildMaster.Calendars;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Calendars;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Calendars
{
    [PageTitle("Calendar Views")]
    [CanonicalUrl("/calendars/views")]
    internal sealed class CalendarViewsPage : BuildMasterSimplePage, Web.Security.IPrivilegesValidator
    {
        /// <summary>
        /// Produces this page's URL with the calendar id as its only query-string argument.
        /// </summary>
        public static string BuildUrl(int calendarId) => Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<CalendarViewsPage>(Arg(nameof(CalendarViewsPage.CalendarId), calendarId));

        [Privobex.Web.HttpArgs.QueryStringArgument]
        public int CalendarId { get; set; }

        protected override void CreateChildControls()
        {
            // The null check below shows that Create can return null for an unknown id, which
            // becomes a 404 rather than a null dereference later.
            var cal = Calendar.Create(this.CalendarId);
            if (cal == null)
            {
                throw new HttpException(404, "Calendar not found.");
            }
            else if (!cal.IsManangeableByUser(Privobex.Security.UserContext.Current))
            {
                throw new HttpException(403, "You are not permitted to manage this calendar.");
            }

            var tblViews = new StyledTable(
                new StyledTableHeaderRow("Name", "Application", "Pipeline", "Stage", "Environment", "")
            );

            // Zero-based position of the current view in cal.Views, passed to the edit and delete
            // URLs; after the loop it equals the number of views.
            var i = 0;
            foreach (var v in cal.Views)
            {
                var desc = new CalendarScopeDescription(v.Scope);

                tblViews.Rows.Add(
                    new StyledTableRow(
                        new CalendarViewBlock(v, EditCalendarViewPage.BuildUrl(this.CalendarId, i)),
                        desc.Application,
                        desc.Pipeline,
                        desc.Stage,
                        desc.Environment,
                        new ActionButtonContainer(
                            new SmallDeleteButton
                            {
                                Href = DeleteCalendarViewPage.BuildUrl(this.CalendarId, i)
                            }
                        )
                    )
                );
                ++i;
            }
            
            // No rows were added, so a single placeholder cell spans all six header columns to
            // keep the table shape.
            if (i == 0)
            {
                tblViews.Rows.Add(
                    new StyledTableRow(
                        new StyledTableCell("This calendar has no views.")
                        {
                            ColumnSpan = 6
                        }
                    )
                );
            }

            // The breadcrumb leads back to the calendar and to calendar management, and the Create
            // View button opens the edit modal with a null index, which asks for a new view rather
            // than an existing one.
            this.MainContent.Add(
                new Banner(
                    sections: new[]
                    {
                        new BannerSection(
                            new Breadcrumb
                            {
                                {
                                    cal.Data.Calendar_Name + " Calendar",
                                    ViewCalendarPage.BuildUrl(cal.Data.Calendar_Id, null, null)
                                },
                                {
                                    "Manage Calendars",
                                    ManageCalendarsPage.BuildUrl()
                                }
                            },
                            new H1("Calendar Views")
                        )
                    }
                ),
                new ContentContainer(
                    tblViews,
                    new ActionButtonContainer(
                        new OpenModalButtonLink(EditCalendarViewPage.BuildUrl(this.CalendarId, null), "Create View")
                    )
                )
            );
        }

        void Web.Security.IPrivilegesValidator.ValidatePrivileges() { }

        protected override void AddSideBySideResources()
        {
            // Loads the stylesheet used by the view blocks on this page.
            this.IncludeClientResource(new Privobex.Web.ClientResources.StylesheetResource("/pages/calendars/calendarviewspage.cs.css"));
        }
    }

    /// <summary>
    /// Turns a view's Scope into the four display strings shown in the table, with "all" standing
    /// for any part of the scope that is not set.
    /// </summary>
    internal sealed class CalendarScopeDescription
    {
        private readonly Scope s;

        public CalendarScopeDescription(Scope s)
        {
            this.s = s;
        }
        
        /// <summary>
        /// If ApplicationCache finds no application for the id, the null-conditional yields null
        /// and the column shows "all".
        /// </summary>
        public string Application => ApplicationCache.GetApplication(this.s.ApplicationId)?.Application_Name ?? "all";

        public string Pipeline => AH.CoalesceString(this.s.PipelineName, "all");

        public string Stage => AH.CoalesceString(this.s.PipelineStageName, "all");

        /// <summary>
        /// Uses the first row of the extended environment result; when there is none,
        /// FirstOrDefault gives null and the column shows "all".
        /// </summary>
        public string Environment => Data.DB.Environments_GetEnvironment(this.s.EnvironmentId).Environments_Extended.FirstOrDefault()?.Environment_Name ?? "all";
    }

    /// <summary>
    /// Shows a view's name as a span coloured with that view's own colours, optionally wrapped in a
    /// link that opens a modal.
    /// </summary>
    internal sealed class CalendarViewBlock : Privobex.Web.Controls.SimplePageControl
    {
        public CalendarViewBlock(View v, string editUrl = null)
        {
            // Both colours fall back in steps: with no BackgroundColor the background is
            // "#ffffff", and with no ForegroundColor the text colour comes from
            // WUtil.GetContrastingTextColor applied to that same background.
            var style = $"background-color: {v.BackgroundColor ?? "#ffffff"}; color: {v.ForegroundColor ?? WUtil.GetContrastingTextColor(v.BackgroundColor ?? "#ffffff")};";

            var span = new Span(v.Name)
            {
                Class = "calendar-view-block",
                Style = style
            };

            // With an edit URL the span opens the edit page in a modal; without one it renders as
            // plain text.
            if (editUrl != null)
            {
                this.Controls.Add(new ModalHyperLink(span) { Href = editUrl });
            }
            else
            {
                this.Controls.Add(span);
            }
        }
    }
}
