/*
 * Modal editor for which servers belong to one environment. It loads the environment with its
 * current servers and seeds a multi-server selector from them. On Save it writes the selection
 * back as a comma-separated ID list, clears the user's cached context and closes the modal. Access
 * needs ManageInfrastructure through the class attribute, and the older URL redirects here
 * permanently with its query string.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.WebApplication.Pages;
using Privobex.Data;
using Privobex.Documentation;
using static Privobex.PrivobexLib.Util;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.Controls.Layout;
using Privobex.Security;
using Privobex.Agents;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers
{
    [Privobex.Web.PageFree.ModalPage]
    [Privobex.Web.PageFree.CanonicalUrl("/administration/environments/environment-servers")]
    [Privobex.Web.PageFree.AlternateUrl("/administration/environments/environmentservers", CopyQueryString = true, RedirectType = RedirectType.Permanent)]
    [Privobex.Security.SecuredTaskRequired(BuildMasterSecuredTask.ManageInfrastructure)]
    internal sealed class EnvironmentServersPage : BuildMasterSimplePage
    {
        [Privobex.Web.HttpArgs.QueryStringArgument]
        public int EnvironmentId { get; set; }

        public static string BuildUrl(int environmentId) => Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<EnvironmentServersPage>(SimplePageBase.Arg("EnvironmentId", environmentId));

        protected override void CreateChildControls()
        {
            var servers = Privobex.BuildMaster.Data.DB.Servers_GetServers(Privobex.Data.YNIndicator.Yes);
            var data = DB.Environments_GetEnvironment(EnvironmentId);
            var environment = data.Environments_Extended.FirstOrDefault();
            // An unknown EnvironmentId ends the request with an InvalidOperationException; nothing
            // below is built.
            if (environment == null)
            {
                throw new System.InvalidOperationException("Specified environment was not found.");
            }

            this.Title = "Edit Servers in " + environment.Environment_Name;

            // The selector starts from data.Servers, the servers currently in this environment, so
            // an unchanged Save writes back the same membership.
            var txtServersInEnvironment = new MultipleServerSelector(data.Servers, true);

            var lbSave = new PostBackButtonLink
            {
                InnerText = "Save",
                Click = () => {
                    var serverIds = txtServersInEnvironment.SelectedServerIdsCsv;
                    // The selection goes in as a comma-separated ID string, for example "3,7,12".
                    // The other arguments are passed as null, and EnvironmentId identifies the
                    // environment being updated.
                    DB.Environments_CreateOrUpdateEnvironment(null, serverIds, null, null, EnvironmentId);

                    // invalidate cache so user sees updated access
                    WebUserContext.InvalidateCache();

                    // The modal closes only after the save and the cache invalidation have both
                    // completed.
                    this.CloseModalWindow();
                }
            };

            this.MainContent.Add(
                new SlimFormField("Servers in environment:", txtServersInEnvironment),
                new ActionButtonContainer(lbSave, new CloseModalButtonLink())
            );
        }
    }
}
