/*
 * Shows a modal dialog for changing the status of one execution, whose id comes from the query
 * string. CreateChildControls loads the execution, shows its details and a dropdown of the other
 * statuses, and the Set Status button saves the chosen code through the data layer and then closes
 * the dialog.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Executions;
using Privobex.BuildMaster.Web.WebApplication.Pages;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using System.Linq;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Executions
{
    [ModalPage(Width = 650, Height = 500)]
    [CanonicalUrl("/executions/edit-status")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ApplicationSetup)]
    internal sealed class EditExecutionStatusPage : BuildMasterSimplePage
    {
        /// <summary>
        /// Bound from the ExecutionId query-string argument that BuildUrl writes; both
        /// CreateChildControls and the click handler read it.
        /// </summary>
        [QueryStringArgument]
        public int ExecutionId { get; set; }

        public static string BuildUrl(int executionId)
        {
            return BuildUrlBase<EditExecutionStatusPage>(Arg("ExecutionId", executionId));
        }

        protected override void CreateChildControls()
        {
            // This record supplies the details table and also the current status code that filters
            // the dropdown.
            var exec = DB.Executions_GetExecution(ExecutionId);
            // Every status code except the current one becomes an option, so the list never offers
            // the status the execution already has.
            var availableValues = from v in ExecutionStatus.GetValues()
                                  where v != exec.ExecutionStatus_Code
                                  select new SelectListItem(ExecutionStatus.GetName(v), v);

            this.Title = "Edit Execution Status";

            var table = new StyledTable(
                new StyledTableRow("Application:", exec.Application_Name),
                new StyledTableRow("Start date:", WUtil.FormatUtcDateTime(exec.Start_Date)),
                new StyledTableRow("Current status:", ExecutionStatus.GetName(exec.ExecutionStatus_Code))
            );

            var ddlStatus = new SelectList(availableValues);

            var postBackButton = new PostBackButtonLink {
                InnerText = "Set Status",
                Click = () =>
                {
                    // The click handler runs on postback and stores the dropdown's selected value
                    // as the execution's new status code.
                    DB.AdminEdit_UpdateExecutionStatus(this.ExecutionId, ddlStatus.SelectedValue);

                    this.CloseModalWindow(true);
                }
            };

            this.MainContent.Add(
                new TitledContainer("Execution Details", table),
                new SlimFormField("New status:", ddlStatus),
                new ActionButtonContainer(
                    postBackButton,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
