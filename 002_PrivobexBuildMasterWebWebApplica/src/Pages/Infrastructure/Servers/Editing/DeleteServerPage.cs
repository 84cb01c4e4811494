/*
 * A modal confirmation page that deletes the server loaded by EditServerPageBase. The delete
 * button posts back, removes the record by its id and closes the modal, while Cancel closes it
 * without changes.
 */
using Privobex.BuildMaster.Data;
using Privobex.Licensing;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers.Editing
{
    /// <summary>
    /// Only users holding the ManageServerAdmin secured task can open the page, and it runs without
    /// a license check.
    /// </summary>
    [ModalPage]
    [LicenseNotRequired]
    [PageTitle("Delete Server")]
    [CanonicalUrl("/servers/delete")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageServerAdmin)]
    internal sealed class DeleteServerPage : EditServerPageBase
    {
        /// <summary>
        /// The server id travels as the ServerId query argument, which the base class uses to load
        /// the Server this page deletes.
        /// </summary>
        public static string BuildUrl(int? serverId) => HttpArgumentProvider.BuildUrl<DeleteServerPage>(Arg(nameof(ServerId), serverId));

        protected override void CreateChildControls()
        {
            var btnDelete = new PostBackButtonLink
            {
                InnerText = "Delete Server",
                Class = "button solid red",
                ClickAsync = async () =>
                {
                    // Deletes by the id of the loaded Server record rather than the raw query
                    // argument.
                    await DB.Servers_DeleteServerAsync(this.Server.Server_Id);

                    // Closing happens only after the awaited delete finishes, so the modal stays
                    // open if the database call throws.
                    this.CloseModalWindow();
                }
            };

            // The warning is shown above the buttons, so the user reads the consequence before
            // confirming.
            this.MainContent.Add(
                InfoBox.Warning(new P("Deleting a server will remove it completely from BuildMaster, and may cause operation failures.")),
                new ActionButtonContainer(
                    btnDelete,
                    new CloseModalButtonLink { InnerText = "Cancel" }
                )
            );
        }
    }
}
