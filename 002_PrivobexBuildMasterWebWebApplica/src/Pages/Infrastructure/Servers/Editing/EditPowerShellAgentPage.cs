/*
 * Builds the modal form for a server's PowerShell-remoting connection: a WSMan URL, a temp path
 * and a credential picked from a drop-down. CreateEditAgentControls adds the fields to MainContent
 * and returns, through its out parameter, a delegate that reads the controls' values when called
 * and builds a new PowerShellAgent from them. Only username/password credentials are listed, below
 * an "Integrated authentication" entry that maps to no credential. An error note shows when the
 * chosen credential is scoped to an environment.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Extensibility.Agents.PowerShell;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Credentials;
using Privobex.Extensions.Credentials;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Div = Privobex.Web.Controls.SimpleHtml.Div;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers.Editing
{
    [CanonicalUrl("/servers/edit/powershell")]
    [ModalPage]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageServers)]
    internal sealed class EditPowerShellAgentPage : EditAgentPageBase<PowerShellAgent>
    {
        /// <summary>
        /// Used by SelectAgentTypePage's pick list and by the create... link below, so both reopen
        /// this page for the same server.
        /// </summary>
        public static string BuildUrl(int? serverId) => HttpArgumentProvider.BuildUrl<EditPowerShellAgentPage>(Arg("ServerId", serverId));

        protected override void CreateEditAgentControls(PowerShellAgent agent, Data.Tables.Servers server, out Func<PowerShellAgent> createagent)
        {
            var txtWsManUrl = new AhTextInput
            {
                Placeholder = "http://" + (server?.Server_Name ?? "{server-name}") + ":5985/wsman",
                Value = agent?.WSManUrl
            };

            // Keeps only UsernamePasswordCredentials and labels each with its DisplayName
            // attribute, or the bare type name when the attribute is absent. A credential counts
            // as scoped whenever it has an EnvironmentId.
            var credentialInfos =
                from c in SDK.GetCredentials()
                where c.InstanceType == typeof(UsernamePasswordCredentials)
                let secureCredentialAttribute = Attribute.GetCustomAttribute(c.InstanceType, typeof(System.ComponentModel.DisplayNameAttribute)) as System.ComponentModel.DisplayNameAttribute
                let typeName = secureCredentialAttribute?.DisplayName ?? c.InstanceType.Name
                select new { refInfo = c, typeName, isScoped = c.EnvironmentId != null };

            var credentialItems = credentialInfos
                .OrderBy(a => a.typeName)
                .ThenBy(a => a.refInfo.Name)
                .Select(c => new
                {
                    c.typeName,
                    c.refInfo.Name,
                    c.refInfo.Id,
                    c.isScoped
                })
                .ToList();

            // The first entry has an empty value and is preselected when the agent has no
            // credential name, including when there is no agent. Other entries use the credential
            // Id as value and are preselected by name match.
            var ddlCredentials = new SelectList(
                new[] { new SelectListItem("Integrated authentication", string.Empty, string.IsNullOrEmpty(agent?.CredentialName)) }
                .Concat(
                    from c in credentialItems
                    select new SelectListItem(c.Name, c.Id.ToString(), agent?.CredentialName == c.Name, c.typeName)
                )
            );

            var hideable = new Hideable(
                new InfoBlock("The selected credential is scoped to an environment, and scoped credentials are not supported for PowerShell connections at this time.") { BlockType = InfoBlockType.Error }
            );

            // With no scoped credentials the warning is hidden outright. Otherwise it is shown
            // only while the drop-down value equals the Id of some scoped credential.
            if (!credentialItems.Any(c => c.isScoped))
                hideable.Visible = false;
            else
            {
                foreach (var item in credentialItems.Where(c => c.isScoped))
                    hideable.Add(Hideable.ShowIf(ddlCredentials, item.Id.ToString()));
            }

            var txtTempPath = new AhTextInput { Required = true, Value = agent?.TempPath };

            // The selected value is mapped back to a name by Id. Integrated authentication's empty
            // value matches no Id, so CredentialName becomes null. A WSMan URL left blank is
            // stored as null.
            createagent = () => new PowerShellAgent
            {
                ServerName = this.txtServerName.Value.Trim(),
                WSManUrl = AH.NullIf(txtWsManUrl.Value.Trim(), string.Empty),
                TempPath = txtTempPath.Value.Trim(),
                CredentialName = credentialItems.FirstOrDefault(c => c.Id.ToString() == ddlCredentials.SelectedValue)?.Name
            };

            this.MainContent.Add(
                new SlimFormField((LiteralHtml)"WSMan endpoint URL:", txtWsManUrl)
                {
                    HelpText = new LiteralHtml("The custom URL used to connect to the WS-MAN service on the remote host, including protocol, hostname, and port, e.g. \"http://host:5985/wsman\".<br/><br/>If left empty, the server name will be used as the host name.")
                },
                new SlimFormField((LiteralHtml)"Temp path:", txtTempPath),
                new SlimFormField(
                    "Credentials:",
                    new Div(ddlCredentials)
                    {
                        Style = "width: 80%; display: inline-block;"
                    },
                    " ",
                    new A(SelectSecureCredentialsTypePage.BuildUrl(null, null, BuildUrl(this.ServerId)), "create..."),
                    hideable
                )
            );
        }
    }
}
