/*
 * Modal page that confirms and then deletes one webhook, chosen by the WebhookId query-string
 * argument. Rendering loads the webhook once to build the title and the warning, and the delete
 * button's postback removes the webhook and closes the modal. The explicit privilege validator
 * loads the webhook again to choose between the application-scoped task and the global task.
 */
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.AutomaticBuildTriggers
{
    [ModalPage(MinimumHeight = 300)]
    [PageTitle("Delete Webhook")]
    [CanonicalUrl("/administration/webhooks/delete")]
    internal sealed class DeleteWebhookPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        [QueryStringArgument]
        public int WebhookId { get; set; }

        public static string BuildUrl(int webhookId) => HttpArgumentProvider.BuildUrl<DeleteWebhookPage>(Arg(nameof(WebhookId), webhookId));

        protected override async Task CreateChildControlsAsync()
        {
            Webhooks_Extended webhook;

            webhook = await DB.Webhooks_GetWebhookAsync(this.WebhookId, null);
            // A missing webhook leaves the modal empty, with no warning and no delete button.
            if (webhook == null)
                return;

            this.Title = $"Delete {webhook.Webhook_Name} Webhook";

            this.MainContent.Add(
                InfoBox.Warning(
                    new P($"Are you sure you want to delete the \"{webhook.Webhook_Name}\" webhook?")
                ),
                new ActionButtonContainer(
                    new PostBackButtonLink
                    {
                        InnerText = "Delete Webhook",
                        ClickAsync = async () =>
                        {
                            // The delete call runs before the close, so the modal closes only
                            // after the delete has finished without throwing.
                            await DB.Webhooks_DeleteWebhookAsync(this.WebhookId);
                            this.CloseModalWindow();
                        }
                    },
                    new CloseModalButtonLink()
                )
            );
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {
            var webhook = DB.Webhooks_GetWebhook(this.WebhookId, null);
            // Only a webhook with an application id gets the application-scoped check. A missing
            // webhook or a global one requires the global repository-monitor task.
            if (webhook != null && webhook.Application_Id != null)
                WebUserContext.ValidatePrivileges(Privobex.Security.BuildMasterSecuredTask.ManageApplicationRepositoryMonitors, null, webhook.Application_Id);
            else
                WebUserContext.ValidatePrivileges(Privobex.Security.BuildMasterSecuredTask.ManageRepositoryMonitors);
        }
    }
}
