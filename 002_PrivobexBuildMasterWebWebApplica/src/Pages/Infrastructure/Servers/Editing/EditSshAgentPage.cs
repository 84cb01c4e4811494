/*
 * Builds the modal form for a server's SSH connection: host name, port, temp path and a credential
 * chosen from a drop-down. CreateEditAgentControls adds these fields to MainContent and returns,
 * through its out parameter, a delegate that reads the controls when called and builds a new
 * SshAgent. Both username/password and private-key credentials are offered, with no
 * integrated-authentication entry. An error note shows when a scoped credential is selected.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Extensibility.Agents.Ssh;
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
    [CanonicalUrl("/servers/edit/ssh")]
    [ModalPage]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageServers)]
    internal sealed class EditSshAgentPage : EditAgentPageBase<SshAgent>
    {
        public static string BuildUrl(int? serverId) => HttpArgumentProvider.BuildUrl<EditSshAgentPage>(Arg("ServerId", serverId));

        protected override void CreateEditAgentControls(SshAgent agent, Data.Tables.Servers server, out Func<SshAgent> createagent)
        {
            var txtHostName = new AhTextInput { Placeholder = "use server name", Value = agent?.AgentHostName };
            // With no agent, agent?.Port.ToString() yields null and the field starts empty,
            // showing the 22 placeholder.
            var txtPortNumber = new AhTextInput { Type = ValidationType.Integer, Placeholder = "22", Value = agent?.Port.ToString() };

            // Accepts two credential types, labelled by DisplayName attribute or bare type name. A
            // credential is scoped when it has an EnvironmentId.
            var credentialInfos =
                from c in SDK.GetCredentials()
                where c.InstanceType == typeof(UsernamePasswordCredentials) || c.InstanceType == typeof(PrivateKeyCredentials)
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
                    c.isScoped
                })
                .ToList();

            // Unlike the PowerShell page, both value and label are the credential name, and there
            // is no empty first entry.
            var ddlCredentials = new SelectList(from c in credentialItems
                                                select new SelectListItem(c.Name, c.Name, agent?.CredentialName == c.Name, c.typeName));

            var hideable = new Hideable(
                new InfoBlock("The selected credential is scoped to an environment, and scoped credentials are not supported for SSH connections at this time.") { BlockType = InfoBlockType.Error }
            );

            // The warning stays hidden unless a scoped credential exists and the drop-down value
            // equals that credential's name.
            if (!credentialItems.Any(c => c.isScoped))
                hideable.Visible = false;
            else
            {
                foreach (var item in credentialItems.Where(c => c.isScoped))
                    hideable.Add(Hideable.ShowIf(ddlCredentials, item.Name));
            }

            var txtTempPath = new AhTextInput { Required = true, Value = agent?.AgentTempPath };

            createagent = () =>
            {
                return new SshAgent
                {
                    AgentHostName = AH.CoalesceString(txtHostName.Value.Trim(), this.txtServerName.Value.Trim()), //host name can be BM server name
                    Port = AH.ParseInt(txtPortNumber.Value.Trim()) ?? 22,
                    CredentialName = ddlCredentials.SelectedValue,
                    AgentTempPath = txtTempPath.Value.Trim()
                };
            };

            this.MainContent.Add(
                new SlimFormField((LiteralHtml)"Host name:", txtHostName),
                new SlimFormField((LiteralHtml)"Port number:", txtPortNumber),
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
