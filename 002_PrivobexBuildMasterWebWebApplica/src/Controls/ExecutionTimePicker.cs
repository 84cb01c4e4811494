/*
 * Renders a mode drop-down, a date-and-time container that starts hidden, and a document-ready
 * script that shows the container only while "later" is chosen. Both read-only properties read the
 * drop-down's selected value. "now" means immediate, "later" combines the date and time inputs
 * into a UTC instant, and "never" (offered only on request) gives no start time.
 */
using System;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    /// <summary>
    /// Control that allows the user to select a time
    /// in which a deployment should execute.
    /// </summary>
    internal sealed class ExecutionTimePicker : SimplePageControl
    {
        private SelectList ddlMode;
        private AhDateInput txtDatePicker = new AhDateInput { Class = "date" };
        private TimePicker txtTimePicker = new TimePicker { Class = "time" };

        public ExecutionTimePicker(bool showDoNotExecute)
        {
            this.ddlMode = new SelectList(
                new SelectListItem("Deploy immediately", "now", true),
                new SelectListItem("Deploy at a specific time...", "later")
            )
            {
                IsIdRequired = true
            };

            // The extra option is appended after the two defaults, so "now" stays the preselected
            // item.
            if (showDoNotExecute)
            {
                this.ddlMode.Items.Add(
                    new SelectListItem("Do not deploy (advance to next stage only)", "never")
                );
            }

            var ctlTimeContainer = new Div(txtDatePicker, " at ", txtTimePicker)
            {
                IsIdRequired = true,
                Style = "display: none;",
                Class = "date-time-picker"
            };

            this.Controls.Add(
                ddlMode,
                ctlTimeContainer,
                new RenderJQueryDocReadyDelegator(w =>
                {
                    // The container's inline style hides it until a change event selects "later";
                    // picking any other option hides it again.
                    w.Write("$('#" + this.ddlMode.ID + "').change(function() { var c = $('#" + ctlTimeContainer.ID + "'); if($(this).val() == 'later') c.show(); else c.hide(); });");
                })
            );
        }

        public bool ExecuteImmediately
        {
            get { return this.ddlMode.SelectedValue == "now"; }
        }
        public DateTime? SelectedExecutionStartTime
        {
            get
            {
                switch (this.ddlMode.SelectedValue)
                {
                    case "now":
                        // This is evaluated on each read, so two reads return different instants.
                        return DateTime.UtcNow;

                    case "later":
                        if (txtDatePicker.Value == null)
                            return null;

                        // Adds the time-of-day offset to the chosen date, e.g. that date at
                        // midnight plus a 14:30 offset gives 14:30 that day, then converts to UTC;
                        // an unspecified Kind is treated as local time.
                        return (
                            txtDatePicker.Value +
                            txtTimePicker.TimeFromMidnight
                        ).Value.ToUniversalTime();

                    default:
                        return null;
                }
            }
        }
    }
}
