/*
 * An edit page for agents that BuildMaster connects out to. The page collects the target host and
 * port and chooses between no encryption, AES and SSL. The AES key field is shown and validated
 * only while AES is chosen. The factory turns these fields into a TcpAgent on save, filling in the
 * server name and port 46336 for blanks.
 */
using System;
using Privobex.Agents;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Option = Privobex.Web.Controls.SimpleHtml.Option;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers.Editing
{
    [ModalPage]
    [CanonicalUrl("/servers/edit/privobex-push")]
    [Privobex.Security.SecuredTaskRequired(Privobex.Security.BuildMasterSecuredTask.ManageServerAdmin)]
    internal sealed class EditPrivobexPushAgentPage : EditAgentPageBase<TcpAgent>
    {
        public static string BuildUrl(int? serverId) => HttpArgumentProvider.BuildUrl<EditPrivobexPushAgentPage>(Arg(nameof(ServerId), serverId));

        protected override void CreateEditAgentControls(TcpAgent agent, Privobex.BuildMaster.Data.Tables.Servers server, out Func<TcpAgent> createagent)
        {
            // The third argument is true for AES when the agent has a key, and for SSL when it
            // requires SSL.
            var ddlEncryption = new Select2(
                new Option("None", "enc-none"),
                new Option("AES", "enc-aes", agent?.EncryptionKey != null),
                new Option("SSL", "enc-ssl", agent?.SslRequired ?? false)
            );

            var txtHostName = new AhTextInput
            {
                Placeholder = "use server name",
                Value = agent?.HostName
            };

            var txtPortNumber = new AhTextInput
            {
                Placeholder = "46336",
                Type = ValidationType.IntegerNonZero,
                Value = agent?.Port.ToString()
            };

            var txtEncryptionKey = new AhTextInput
            {
                Value = agent?.EncryptionKey != null ? AgentEndpoint.FormatEncryptionKey(agent.EncryptionKey) : string.Empty,
                ServerValidateIfNullOrEmpty = true,
                ServerValidate = v =>
                {
                    // The key is ignored unless AES is chosen, so leftover text in the hidden
                    // field never blocks saving.
                    if (ddlEncryption.SelectedValue != "enc-aes")
                        return true;
                    if (string.IsNullOrEmpty(v))
                        return new ValidationResults(false, "Required");

                    try
                    {
                        // Parsed here only to reject bad input; the factory parses it again on
                        // save.
                        AgentEndpoint.ParseEncryptionKey(v);
                    }
                    catch(Exception ex)
                    {
                        return new ValidationResults(false, "Could not parse encryption key. The key must be exactly 32 or 64 hexidecimal characters. Error was: " + ex.Message);
                    }

                    return new ValidationResults(true);
                }
            };

            createagent = () => new TcpAgent
            {
                HostName = AH.CoalesceString(txtHostName.Value.Trim(), this.txtServerName.Value.Trim()),
                Port = AH.ParseInt(txtPortNumber.Value) ?? 46336,
                SslRequired = ddlEncryption.SelectedValue == "enc-ssl",
                EncryptionKey = ddlEncryption.SelectedValue == "enc-aes" ? AgentEndpoint.ParseEncryptionKey(txtEncryptionKey.Value) : null
            };

            this.MainContent.Add(
                new SlimFormField(
                    "IP/host name:",
                    txtHostName
                ),
                new SlimFormField("Port:",
                    txtPortNumber
                ),
                new SlimFormField("Encryption:",
                    new Div(ddlEncryption)
                ),
                new Hideable(
                    new SlimFormField("Encryption key:", txtEncryptionKey)
                )
                {
                    Hideable.ShowIf(ddlEncryption, "enc-aes")
                }
            );
        }
    }
}
