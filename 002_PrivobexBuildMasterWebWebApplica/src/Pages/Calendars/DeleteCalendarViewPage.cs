/*
 * Renders a modal confirmation for removing one view from a calendar, which is addressed by
 * calendar id and the view's position in that calendar's Views list. CreateChildControls loads the
 * calendar and ends with an HTTP error if the calendar is missing, the current user cannot manage
 * it, or the index is at or past the view count. It then shows a warning naming the view with a
 * delete button. Deletion runs only when that button posts back, uses the view's own Id rather
 * than its index, and then closes the modal.
 */
using Privobex.BuildMaster.Calendars;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using System.Web;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Calendars
{
    [PageTitle("Delete Calendar View")]
    [ModalPage]
    [CanonicalUrl("/calendars/views/delete")]
    internal sealed class DeleteCalendarViewPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// The argument names are the property names, so the values bind back to CalendarId and
        /// ViewIndex when the page is requested.
        /// </summary>
        public static string BuildUrl(int id, int viewIndex)
        {
            return HttpArgumentProvider.BuildUrl<DeleteCalendarViewPage>(
                Arg(nameof(CalendarId), id),
                Arg(nameof(ViewIndex), viewIndex));
        }


        [QueryStringArgument]
        public int CalendarId { get; set; }
        [QueryStringArgument]
        public int ViewIndex { get; set; }

        protected override void CreateChildControls()
        {
            var calendar = Calendar.Create(this.CalendarId);
            if (calendar == null)
                throw new HttpException(404, "Calendar not found.");

            if (!calendar.IsManangeableByUser(Privobex.Security.UserContext.Current))
                throw new HttpException(403, "You are not permitted to manage this calendar.");

            // With 2 views, ViewIndex 2 gives a 404 here instead of an indexing exception on the
            // next line.
            if (this.ViewIndex >= calendar.Views.Count)
                throw new HttpException(404, "View not found.");

            var view = calendar.Views[this.ViewIndex];

            var btnDelete = new PostBackButtonLink(
                "Delete View",
                () =>
                {
                    // The view was picked by position while the page was built, but the delete
                    // call is keyed by its Id.
                    DB.Calendars_DeleteCalendarView(view.Id);
                    this.CloseModalWindow();
                }
            )
            {
                Class = "button solid red"
            };

            this.MainContent.Add(
                InfoBox.Warning(
                    new P(
                        "Are you sure you want to delete the ",
                        new B(view.Name!),
                        " view? This cannot be undone."
                    )
                ),
                new ActionButtonContainer(
                    btnDelete,
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Empty; access is enforced by the 403 check in CreateChildControls.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
