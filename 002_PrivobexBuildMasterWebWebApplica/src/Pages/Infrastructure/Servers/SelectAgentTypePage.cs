/*
 * Shows a modal list of ways BuildMaster can reach a server, each linking to the matching edit
 * page for the same ServerId. Two choices appear only under conditions: the inbound-listener
 * option needs the agent listener enabled in configuration, and the localhost option needs that no
 * server named "localhost" is on record. An info box links to agent documentation, and a close
 * button dismisses the modal.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers.Editing;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers
{
    [PageTitle("Select Agent/Communication Type")]
    [CanonicalUrl("/servers/select-agent")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 450)]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageServers)]
    internal sealed class SelectAgentTypePage : BuildMasterSimplePage
    {
        [QueryStringArgument(IsOptional = true)]
        public int? ServerId { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public bool? Create { get; set; }

        /// <summary>
        /// Both arguments are optional; a null is passed through to Arg as given.
        /// </summary>
        public static string BuildUrl(int? serverId = null, bool? create = null) => HttpArgumentProvider.BuildUrl<SelectAgentTypePage>(Arg("ServerId", serverId), Arg("Create", create));

        protected override void CreateChildControls()
        {
            // Each edit page gets the current ServerId, so the choice opens that server's
            // settings, or a new server's when ServerId is null.
            this.MainContent.Add(
                InfoBox.Info(new object[] {
                    "BuildMaster can communicate with servers that have the ", PrivobexDocsLink.PrivobexAgent("Privobex Agent"), " installed, ",
                    "or use \"agent-less\" communication with PowerShell remoting and SSH.  ",
                    "See the ", PrivobexDocsLink.Agents("Agents Documentation"), " to learn more how to prepare your servers so that BuildMaster can connect."
                }),
                new PickList(
                    new PickListItem(
                        url: EditPrivobexPushAgentPage.BuildUrl(this.ServerId),
                        title: "Privobex Agent",
                        description: "Connects to an Privobex Agent that is installed and listening on a remote server."
                    ),
                    new PickListItem(
                        url: EditPowerShellAgentPage.BuildUrl(this.ServerId),
                        title: "PowerShell",
                        description: "Connect to the remote server using PowerShell remoting."
                    ),
                    new PickListItem(
                        url: EditSshAgentPage.BuildUrl(this.ServerId),
                        title: "SSH",
                        description: "Connect to the remote server using SSH (Linux-only)."
                    ),
                    new PickListItem(
                        url: EditPrivobexPullAgentPage.BuildUrl(this.ServerId),
                        title: "Listen for Privobex Agent",
                        description: "Listen for incoming connections from the Privobex Agent installed on a remote server."
                    ) {
                        Visible = BuildMasterConfig.Agents.ListenerEnabled
                    },
                    new PickListItem(
                        url: EditLocalAgentPage.BuildUrl(this.ServerId),
                        title: "None (localhost)",
                        description: "Do not connect to a remote server, just use the server BuildMaster is running on."
                    ) {
                        Visible = DB.Servers_GetServerByName("localhost") == null // localhost server doesn't exist
                    }
                ),
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
