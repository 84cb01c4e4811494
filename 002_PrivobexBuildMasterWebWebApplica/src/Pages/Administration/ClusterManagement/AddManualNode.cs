/*
 * Modal administration page for registering a cluster node by hand, so the cluster view shows more
 * than one node. The form collects a server name, an optional IP address and platform, a node type
 * code and three checkboxes. On postback, the register button copies the running node's own
 * configuration and swaps in the entered values or deliberately mismatched ones. It then
 * serializes that configuration to persisted-object XML, stores it under the given name and type,
 * and closes the modal. Opening the page requires the server-setup secured task.
 */
using System;
using Privobex.BuildMaster.ClusterManagement;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ClusterManagement
{
    [ModalPage]
    [PageTitle("Manually Add Node")]
    [CanonicalUrl("/administration/cluster/add-node")]
    [SecuredTaskRequired(BuildMasterSecuredTask.SetupServer)]
    internal sealed class AddManualNode : BuildMasterSimplePage
    {
        /// <summary>
        /// The page takes no arguments, so its URL is simply the page's canonical address.
        /// </summary>
        public static string BuildUrl()
        {
            return Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<AddManualNode>();
        }
        protected override void CreateChildControls()
        {
            // The name is required. Server validation rejects only an exact match with
            // Environment.MachineName, using ordinal == comparison, so a lowercase spelling of the
            // current host's name still passes.
            var serverInput = new Privobex.Web.Controls.AhTextInput
            {
                Required = true,
                Placeholder = "e.g. FAKESV1",
                ServerValidate = v => v == Environment.MachineName ? new Privobex.Web.ValidationResults(false, "Cannot register current server name") : true
            };

            // The IP and platform fields are optional, and their placeholders are only hints. The
            // platform hint shows the local OS version string.
            var ipAddress = new Privobex.Web.Controls.AhTextInput
            {
                Placeholder = "127.0.0.1"
            };

            var platformInput = new Privobex.Web.Controls.AhTextInput
            {
                Placeholder = Environment.OSVersion.ToString()
            };

            // The stored node type is the option value, "W" or "S", not the display text.
            var nodeType = new Privobex.Web.Controls.SimpleHtml.Select(
                new Option("Web", "W"),
                new Option("Service", "S")
            );

            // All three boxes start checked. Submitting unchanged defaults therefore produces a
            // node whose version and AES value match the current node.
            var chkValidVersion = new Privobex.Web.Controls.AhCheckboxInput("Valid version") { Checked = true };
            var chkValidAes = new Privobex.Web.Controls.AhCheckboxInput("AES key consistent") { Checked = true };
            var chkValidMachine = new Privobex.Web.Controls.AhCheckboxInput("Machine key consistent") { Checked = true };

            var btnManuallyRegister = new PostBackButtonLink(
                "Register Node",
                () =>
                {
                    // The inputs are read inside the postback handler, so they hold the values
                    // posted with the form.
                    var name = serverInput.Value;
                    var type = nodeType.SelectedValue;

                    var nodeConfig = new ClusterNodeConfiguration {
                        ApplicationVersion = chkValidVersion.Checked ? ClusterNodeConfiguration.Current.ApplicationVersion : "1.0.0.0",
                        InstalledExtensions = ClusterNodeConfiguration.Current.InstalledExtensions,
                        IpAddresses = string.IsNullOrEmpty(ipAddress.Value) ? ClusterNodeConfiguration.Current.IpAddresses : new[] { ipAddress.Value },
                        Platform = AH.CoalesceString(platformInput.Value, ClusterNodeConfiguration.Current.Platform),
                        AesEncryptedValue = chkValidAes.Checked ? ClusterNodeConfiguration.Current.AesEncryptedValue : "uninclused",
                    };

                    // Receives the name, the type code and the XML-serialized configuration.
                    Data.DB.ClusterNodes_CreateOrUpdate(
                        name,
                        type,
                        Persistence.SerializeToPersistedObjectXml(nodeConfig)
                    );

                    // No redirect follows the save; closing the modal ends the interaction.
                    this.CloseModalWindow();
                }
            );

            this.MainContent.Add(
                new InfoBox(
                    InfoBoxType.Standard,
                    "BuildMaster automatically registers nodes when a component (Web, Service) is started so you can see the health of your BuildMaster Cluster. Manually adding will show you what a cluster might look like if multiple nodes were registered."
                ),
                new SlimFormField("Server name:", serverInput),
                new SlimFormField("IP Address:", ipAddress),
                new SlimFormField("Platform:", platformInput),
                new SlimFormField("Node type:", nodeType),
                new SlimFormField("Node options",
                    new Div(chkValidVersion),
                    new Div(chkValidAes),
                    new Div(chkValidMachine)
                ),
                new Privobex.Web.Controls.Layout.ActionButtonContainer(
                    new CloseModalButtonLink(),
                    btnManuallyRegister
                )
            );
            
        }
    }
}
