/*
 * Lets an administrator override the messenger endpoint address of one cluster node. The node is
 * looked up by id among the nodes DB.ClusterNodes_GetNodes returns for "S", and an unknown id ends
 * the request with HTTP 404. The input shows the node's stored address, with
 * GetMessengerEndpoint(true) as placeholder. Saving stores the trimmed entry, asks an aggregate
 * messenger client to update, and closes the dialog.
 */
using System;
using System.Linq;
using System.Web;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ClusterManagement
{
    [PageTitle("Configure Node Messenger Endpoint")]
    [ModalPage]
    [SecuredTaskRequired(BuildMasterSecuredTask.GlobalConfig)]
    [CanonicalUrl("/administration/cluster/configure-node-messenger-endpoint")]
    internal sealed class ConfigureNodeMessengerEndpointPage : BuildMasterSimplePage
    {
        public static string BuildUrl(int clusterNodeId)
        {
            return HttpArgumentProvider.BuildUrl<ConfigureNodeMessengerEndpointPage>(Arg("ClusterNodeId", clusterNodeId));
        }

        [QueryStringArgument]
        public int ClusterNodeId { get; set; }

        protected override void CreateChildControls()
        {
            // FirstOrDefault yields null when no returned node has this id, which leads to the 404
            // below.
            var node = DB.ClusterNodes_GetNodes("S").FirstOrDefault(n => n.ClusterNode_Id == this.ClusterNodeId);

            if (node == null)
                throw new HttpException(404, "Cluster node not found.");

            var txtEndpointAddress = new AhTextInput
            {
                Value = node.MessengerEndpointAddress_Text,
                Placeholder = node.GetMessengerEndpoint(true)
            };

            this.MainContent.Add(
                InfoBox.Info(new P("Changing the messenger endpoint address for a node will override any global configuration. You may need to restart the service node after changing this value for it to take effect.")),
                new SlimFormField("Messenger endpoint address:", txtEndpointAddress),
                new ActionButtonContainer(
                    new PostBackButtonLink(
                        "Save",
                        async delegate
                        {
                            // The entry is trimmed before it is stored, so surrounding whitespace
                            // never reaches the database.
                            DB.ClusterNodes_SetMessengerEndpoint(this.ClusterNodeId, AH.CoalesceString(txtEndpointAddress.Value.Trim(), string.Empty));
                            // The as cast yields null for any other messenger type, so only an
                            // AggregateServiceMessengerClient receives the UpdateAsync call.
                            var messenger = BuildMasterServiceMessenger.Messenger as AggregateServiceMessengerClient;
                            if (messenger != null)
                            {
                                await messenger.UpdateAsync(true);
                            }

                            // Runs after the awaited update, so the dialog stays open until that
                            // update completes.
                            this.CloseModalWindow();
                        }
                    ),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
