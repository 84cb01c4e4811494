/*
 * Shows a modal confirmation for permanently deleting one server, identified by the ServerId
 * query-string argument. CreateChildControls loads the server only to build the title, then adds a
 * postback button whose click deletes the server by that same ID and closes the modal.
 * ValidatePrivileges gates the page on the ManageInfrastructure task evaluated for that server.
 */
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers.Editing;
using Privobex.BuildMaster.WebApplication.Pages.Administration.ErrorLogs;
using Privobex.Documentation;
using static Privobex.PrivobexLib.Util;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers
{
    [Privobex.Web.PageFree.ModalPage(Width = 640, Height = 250)]
    [Privobex.Web.PageFree.CanonicalUrl("/administration/environments/servers/delete")]
    [Privobex.Licensing.LicenseNotRequired]
    internal sealed class DeleteServerPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        [Privobex.Web.HttpArgs.QueryStringArgument]
        public int ServerId { get; set; }

        /// <summary>
        /// Other pages use this to open the modal; serverId is carried as the ServerId query-string
        /// argument that the property above is bound from.
        /// </summary>
        public static string BuildUrl(int serverId) => Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<DeleteServerPage>(SimplePageBase.Arg("ServerId", serverId));

        protected override void CreateChildControls()
        {
            // First() throws when no row comes back, so an unknown ID fails here instead of
            // rendering a page with no server name.
            var server = DB.Servers_GetServer(ServerId).Servers.First();

            this.Title = "Delete " + server.Server_Name + " Server";

            var btn = new PostBackButtonLink
            {
                InnerText = "Delete Server",
                Click = () =>
                {
                    // The delete uses the bound ServerId rather than the loaded row, and runs only
                    // on the postback triggered by this button.
                    DB.Servers_DeleteServer(this.ServerId);
                    this.CloseModalWindow(true);
                }
            };

            this.MainContent.Add(
                new InfoBox(InfoBoxType.Warning, new P("Deleting a server is a permanent action and may result in build failures. Are you sure you want to permanently delete this server?")),
                new ActionButtonContainer(btn, new CloseModalButtonLink())
            );
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {
            const Privobex.Security.BuildMasterSecuredTask task = Privobex.Security.BuildMasterSecuredTask.ManageInfrastructure;

            // The server ID is passed into the check, so the task is evaluated for this particular
            // server; when it fails, the SecurityException stops the page before any deletion can
            // be triggered.
            if (!WebUserContext.CanPerformTask(task, serverId: this.ServerId))
            {
                throw new System.Security.SecurityException();
            }
        }
    }
}
