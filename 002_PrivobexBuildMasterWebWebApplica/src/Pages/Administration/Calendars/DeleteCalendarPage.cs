/*
 * Shows a modal confirmation for deleting the calendar chosen by the CalendarId query-string
 * value. CreateChildControls first loads the calendar and stops with a 404 or 403 before building
 * any controls. Only after both checks pass does it render the warning text and a delete button,
 * whose postback deletes the calendar and closes the modal.
 */
using System.Web;
using Privobex.BuildMaster.Calendars;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Calendars
{
    [PageTitle("Delete Calendar")]
    [ModalPage]
    [CanonicalUrl("/calendars/delete")]
    internal sealed class DeleteCalendarPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Builds the link for a calendar id, which is sent as the CalendarId query-string argument
        /// that the property below is read from.
        /// </summary>
        public static string BuildUrl(int id)
        {
            return HttpArgumentProvider.BuildUrl<DeleteCalendarPage>(Arg("CalendarId", id));
        }

        [QueryStringArgument]
        public int CalendarId { get; set; }

        protected override void CreateChildControls()
        {
            // A null result means no calendar has this id, which becomes an HTTP 404 instead of an
            // error later on calendar.Data.
            var calendar = Calendar.Create(this.CalendarId);
            if (calendar == null)
                throw new HttpException(404, "Calendar not found.");
            if (!calendar.IsManangeableByUser(UserContext.Current))
                throw new HttpException(403, "You are not permitted to manage this calendar.");

            var deleteButton = new PostBackButtonLink("Delete Calendar", () =>
            {
                // Deletes using the id from the query string rather than the loaded calendar
                // object, then closes the modal with no further page content.
                DB.Calendars_DeleteCalendar(this.CalendarId);
                this.CloseModalWindow();

            })
            {
                Class = "button solid red"
            };

            this.MainContent.Add(
                InfoBox.Warning(
                    new P(
                        "Are you sure you want to delete the ",
                        new B(calendar.Data.Calendar_Name),
                        " calendar? ",
                        calendar.Type != default(CalendarType) ? $"Deleting this {calendar.Type.ToString().ToLower()} calendar will remove the ability for other users to view it. " : "",
                        "This cannot be undone."
                    )
                ),
                new ActionButtonContainer(
                    deleteButton,
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Empty; the 404 and 403 checks in CreateChildControls are the checks this page makes on
        /// the calendar and user.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
