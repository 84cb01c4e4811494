/*
 * A modal page that edits which server roles are assigned to one server, chosen by the ServerId
 * query argument. On load it reads that server and every known role, then fills a tag box with all
 * role names as choices and the server's current roles as the selection. On submit it turns each
 * selected name into a role id, creating roles that do not yet exist. It then saves the server
 * with those ids inside one transaction and closes the modal.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers
{
    [ModalPage(MinimumWidth = 640, MinimumHeight = 300)]
    [CanonicalUrl("/administration/environments/servers/assign-roles")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Infrastructure_ManageServers)]
    internal sealed class AssignServerRolesPage : BuildMasterSimplePage
    {
        [QueryStringArgument]
        public int ServerId { get; set; }

        /// <summary>
        /// Puts the id in the query string so ServerId is bound when the page loads.
        /// </summary>
        public static string BuildUrl(int serverId) => HttpArgumentProvider.BuildUrl<AssignServerRolesPage>(Arg("ServerId", serverId));

        protected override async Task CreateChildControlsAsync()
        {
            var serverInfo = await DB.Servers_GetServerAsync(ServerId);
            var server = serverInfo.Servers.FirstOrDefault();

            this.Title = "Assign " + server.Server_Name + " Server Roles";

            var serverRoles = await DB.ServerRoles_GetServerRolesAsync();

            var txtServerRoles = new TagTextBox(serverRoles.Select(r => r.ServerRole_Name), serverInfo.ServerRoles_Extended.Select(r => r.ServerRole_Name))
            {
                AllowTagCreation = true,
                ServerValidate = v => v.Split(' ', ',').Select(CommonNameValidator.ServerRole).Aggregate((a, b) => a.IsValid ? b : a)
            };

            var btnSubmit = new PostBackButtonLink
            {
                InnerText = "Assign Server Roles",
                ClickAsync = async () =>
                {
                    using (var context = new DB.Context())
                    {
                        context.BeginTransaction();

                        var serverRoleIds = new List<int>();

                        foreach (var name in txtServerRoles.SelectedTags)
                        {
                            // Matches against the list loaded when the page was built; an
                            // unmatched name is created in this transaction and its returned id is
                            // used.
                            var serverRole = serverRoles.FirstOrDefault(r => r.ServerRole_Name == name);
                            if (serverRole == null)
                            {
                                serverRoleIds.Add((await context.ServerRoles_CreateOrUpdateServerRoleAsync(name)).Value);
                            }
                            else
                            {
                                serverRoleIds.Add(serverRole.ServerRole_Id);
                            }
                        }

                        // Keeps the server's existing name and sends the role ids joined by
                        // commas, e.g. "3,7".
                        await context.Servers_CreateOrUpdateServerAsync(serverName: server.Server_Name, serverRoleIds: string.Join(",", serverRoleIds), serverId: this.ServerId);
                        // Commits only after every role create and the server save have finished.
                        context.CommitTransaction();
                    }

                    this.CloseModalWindow();
                }
            };

            this.MainContent.Add(
                new SlimFormField("Roles:", txtServerRoles),
                new ActionButtonContainer(
                    btnSubmit,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
