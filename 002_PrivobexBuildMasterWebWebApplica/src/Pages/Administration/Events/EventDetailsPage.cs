/*
 * Shows one recorded event occurrence in a modal. It loads the occurrence and its name/value
 * details by the id from the query string and titles the page with the date and event code. It
 * then renders a fixed summary table, a table of detail rows and a close button.
 */
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Events
{
    [ModalPage]
    [CanonicalUrl("/administration/events/event")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageExtensions)]
    internal sealed class EventDetailsPage : BuildMasterSimplePage
    {
        /// <summary>
        /// Bound from the query string under this name, and BuildUrl writes the same name, so
        /// renaming either side breaks links to the page.
        /// </summary>
        [QueryStringArgument]
        public int EventOccurenceId { get; set; }

        public static string BuildUrl(int eventOccurenceId)
                    => HttpArgumentProvider.BuildUrl<EventDetailsPage>(Arg("EventOccurenceId", eventOccurenceId));

        protected override void CreateChildControls()
        {
            var results = DB.Events_GetEventOccurrence(this.EventOccurenceId);
            // First throws when the query returns no occurrence, so an unknown id fails the
            // request rather than rendering an empty page.
            var occurence = results.EventOccurences_Extended.First();

            this.Title = $"Event {WUtil.FormatUtcDateTime(occurence.Occurence_Date)} ({occurence.Event_Code})";

            StyledTable eventTable = new StyledTable(
                new StyledTableHeaderRow(new StyledTableHeaderCell("Event Details") { ColumnSpan = 2 }),
                new StyledTableRow("Event", occurence.Event_Description + " (" + occurence.Event_Code + ")"),
                new StyledTableRow("Date", WUtil.FormatUtcDateTime(occurence.Occurence_Date)),
                new StyledTableRow("User", occurence.User_Name),
                new StyledTableRow("Application", occurence.Application_Name ?? "not applicable")
            );

            StyledTable dataTable = new StyledTable(
                new StyledTableHeaderRow(new StyledTableHeaderCell("Event Data") { ColumnSpan = 2 })
            );

            foreach (EventOccurenceDetails d in results.EventOccurenceDetails)
                dataTable.Rows.Add(new StyledTableRow(d.Detail_Name, d.Detail_Value ?? string.Empty));

            // The header row is always row 0, so a count of 1 means no detail was added; for
            // example, three details give a count of 4 and take the else branch.
            if (dataTable.Rows.Count == 1)
            {
                dataTable.Rows.Add(new StyledTableRow(new StyledTableCell("This event contains no additional data.") { ColumnSpan = 2 }));
            }
            else
            {
                // Only the first data row gets explicit widths of 150 and 500; the placeholder row
                // in the other branch spans both columns and has none.
                dataTable.Rows[1].Cells[0].Width = 150;
                dataTable.Rows[1].Cells[1].Width = 500;
            }

            this.MainContent.Add(eventTable, dataTable, new ActionButtonContainer(new Privobex.Web.Controls.ButtonLinks.CloseModalButtonLink()));
        }
    }
}
