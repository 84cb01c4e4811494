/*
 * Shows a modal form for cloning an existing application under a new name, optionally into a
 * chosen raft. Server validation rejects a name that the application cache already knows. A valid
 * post back packs the source id, new name, current user and raft into a CloneApplicationExecution.
 * That is stored as a manual execution, and the modal closes onto its progress page. The controls
 * are created first, so the click handler can read their posted values.
 */
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.ManualExecutions;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.Data;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications
{
    [ModalPage(MinimumHeight = 480, MinimumWidth = 640)]
    [CanonicalUrl("/administration/applications/clone")]
    [SecuredTaskRequired(BuildMasterSecuredTask.CreateApplications)]
    [PageTitle("Clone Application")]
    internal sealed class CloneApplicationPage : BuildMasterSimplePage
    {
        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<CloneApplicationPage>();
        }

        protected override void CreateChildControls()
        {
            // The picker's selected value must parse as an integer application id in the click
            // handler.
            var ddlApplicationId = new ApplicationPicker();
            // The name is limited to 50 characters and is required. ServerValidate passes only
            // when the cache has no application with that name, so duplicate names fail
            // validation.
            var txtApplicationName = new AhTextInput
            {
                MaxLength = 50,
                Required = true,
                ServerValidate = val => (ApplicationCache.GetApplication(val) == null)
            };
            // Each raft's name is used for both Option arguments, so SelectedValue is a raft name
            // rather than an id.
            var ddlRafts = new Select(
                from r in DB.Rafts_GetRafts()
                select new Option(r.Raft_Name, r.Raft_Name)
            );

            var btnClone = new PostBackButtonLink
            {
                InnerText = "Clone Application",
                Click = () =>
                {
                    // IsValid reflects the Required and ServerValidate checks above. Invalid input
                    // leaves the modal open with nothing queued.
                    if (!IsValid)
                        return;

                    // int.Parse throws FormatException if the picker value is not numeric. The
                    // clone is attributed to the signed-in user.
                    var execution = new CloneApplicationExecution
                    {
                        ApplicationId = int.Parse(ddlApplicationId.SelectedValue),
                        NewApplicationName = txtApplicationName.Value,
                        CreatedByUser = User.UserInfo,
                        RaftName = ddlRafts.SelectedValue
                    };

                    // This is the synchronous counterpart of the backup pages' execution creation.
                    // Value throws if no id is returned.
                    int executionId = DB.Executions_CreateManualExecution(
                        "Clone Application",
                        execution.SerializeToPersistedObjectXml(),
                        (YNIndicator)BuildMasterConfig.Service.HighAvailabilityMode
                    ).Value;

                    // The modal closes and opens the progress page for the execution just created.
                    this.CloseModalWindow(
                        ExecutionInProgressPage.BuildUrl(executionId)
                    );
                }
            };

            // The raft field is shown only when more than one raft exists.
            this.MainContent.Add(
                new InfoBox(
                    InfoBoxType.Info,
                    new P(
                        "Cloning will essentially create a backup of the target application, then restoring it without history. ",
                        "See the ", PrivobexDocsLink.BackingUpRestoringApplications("Backing Up & Restoring Applications Documentation"), " to learn more about how this process works. ",
                        "If you do this often, you should create ", PrivobexDocsLink.ApplicationTemplates("application templates"), " instead."
                    )
                ),
                new SlimFormField(
                    "Application to clone:",
                    ddlApplicationId
                )
                {
                    HelpText = "The application, scripts, pipelines, and related configuration data will be copied to the new application."
                },
                new SlimFormField(
                    "New application name:",
                    txtApplicationName
                ),
                new SlimFormField(
                    "Raft:",
                    ddlRafts
                )
                {
                    Visible = ddlRafts.Items.Count > 1
                },
                new ActionButtonContainer(
                    btnClone,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
