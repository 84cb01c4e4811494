/*
 * Shows a modal that runs one retention policy right away, outside its day/time window. Optionally
 * the run is a simulation. On click it creates an execution record for the policy with the
 * simulation flag and the service's high-availability mode, and signals the execution dispatcher
 * to run. It then closes the modal and sends the opener to that execution's progress page.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.Layout;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.Data;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Retention
{
    [CanonicalUrl("/administration/retention/run-now")]
    [ModalPage(Height = 300), PageTitle("Execute Retention Policy Now")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageRetention)]
    internal sealed class RunRetentionNowPage : BuildMasterSimplePage
    {
        /// <summary>
        /// Required, unlike the edit page's id: this page always acts on an existing policy.
        /// </summary>
        [QueryStringArgument]
        public int RetentionPolicyId { get; set; }

        public static string BuildUrl(int retentionPolicyId) => HttpArgumentProvider.BuildUrl<RunRetentionNowPage>(Arg(nameof(RetentionPolicyId), retentionPolicyId));

        protected override void CreateChildControls()
        {
            var chkSimulation = new AhCheckboxInput
            {
                LabelText = "Run as a simulation (dry-run mode)"
            };

            this.MainContent.Add(
                new InfoBox(InfoBoxType.Warning, new P("Executing a retention policy immediately will bypass any day/time window restriction.")),
                new SlimFormField("Options:", chkSimulation),
                new ActionButtonContainer(
                    new PostBackButtonLink
                    {
                        InnerText = "Execute Policy",
                        ClickAsync = async () =>
                        {
                            // The execution is recorded before the dispatcher is signalled, so the
                            // run is already stored when the dispatcher starts. .Value throws if
                            // no id was returned, and nothing after it runs.
                            var executionId = await DB.Executions_CreateRetentionPolicyExecutionAsync(this.RetentionPolicyId, chkSimulation.Checked, BuildMasterConfig.Service.HighAvailabilityMode);
                            BuildMasterServiceMessenger.RunExecuter("Execution Dispatcher");

                            // Closing the modal with this URL moves the user to the new
                            // execution's progress page.
                            this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(executionId.Value, null));
                        }
                    },
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
