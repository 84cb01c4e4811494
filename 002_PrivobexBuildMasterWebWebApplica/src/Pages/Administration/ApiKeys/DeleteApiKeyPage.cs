/*
 * Confirms and deletes one API key in a modal dialog. CreateChildControls loads the key named by
 * ApiKeyId and shows a warning with a red delete button and a cancel link. The delete button's
 * postback runs Ok, which deletes the key by id and then closes the dialog.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ApiKeys
{
    [PageTitle("Delete API Key")]
    [ModalPage]
    [CanonicalUrl("/administration/api-keys/delete")]
    [SecuredTaskRequired(BuildMasterSecuredTask.GlobalConfig)]
    internal sealed class DeleteApiKeyPage : BuildMasterSimplePage
    {
        [QueryStringArgument]
        public int ApiKeyId { get; set; }

        public static string BuildUrl(int apiKeyId)
        {
            return HttpArgumentProvider.BuildUrl<DeleteApiKeyPage>(Arg("ApiKeyId", apiKeyId));
        }

        protected override void CreateChildControls()
        {
            var key = DB.ApiKeys_GetApiKey(this.ApiKeyId);

            // An unknown id, for example one already deleted, closes the dialog at once without
            // rendering the form.
            if (key == null)
            {
                this.CloseModalWindow();
                return;
            }

            var okLink = new PostBackButtonLink("Delete API Key", this.Ok) { Class = "button solid red" };
            this.MainContent.Add(
                InfoBox.Warning(
                    new P("Deleting this API key may remove third-party access to the BuildMaster Native API. To restore access, you may create a new key.")
                ),
                new ActionButtonContainer(
                    okLink,
                    new CloseModalButtonLink { InnerText = "Cancel" }
                )
            );
        }

        /// <summary>
        /// Runs only from the postback of the delete button. The delete call comes before the
        /// dialog closes.
        /// </summary>
        private void Ok()
        {
            DB.ApiKeys_DeleteApiKey(new int?(this.ApiKeyId));
            this.CloseModalWindow();
        }
    }
}
