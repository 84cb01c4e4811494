/*
 * An edit page for agents that connect in to BuildMaster. The agent is identified by a read-only
 * secret key, and the incoming connections it accepts can be limited to a list of IP addresses.
 * For a new agent, a random key is generated and shown to copy into the agent installer. Existing
 * keys are shown as base64. On save, the key is decoded back to bytes and the address list is
 * split into lines.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.Agents.Tcp;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.AgentListener;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Environment = System.Environment;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.BuildMaster.Extensibility.Agents;
using System.Security.Cryptography;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers.Editing
{
    [ModalPage(MinimumWidth = 640, MinimumHeight = 450)]
    [CanonicalUrl("/servers/edit/privobex-pull")]
    [Privobex.Security.SecuredTaskRequired(Privobex.Security.BuildMasterSecuredTask.ManageServerAdmin)]
    internal sealed class EditPrivobexPullAgentPage : EditAgentPageBase<PullTcpAgent>
    {
        public static string BuildUrl(int? serverId) => HttpArgumentProvider.BuildUrl<EditPrivobexPullAgentPage>(Arg(nameof(ServerId), serverId));

        /// <summary>
        /// At most one message is added: a warning while the listener is off, otherwise an info
        /// note for a new server only.
        /// </summary>
        protected override Task InitializeAsync()
        {
            if (!BuildMaster.BuildMasterConfig.Agents.ListenerEnabled)
            {
                this.MainContent.Add(
                    InfoBox.Warning(
                        "The Agent Listener is not enabled, which means this agent, and all other Incoming Privobex agents won't work. You can enable this on the ",
                        new A(AgentListenerDashboard.BuildUrl(), "Agent Listener Dashboard") { Target = "_top" },
                        "."
                    )
                );
            }
            else if (!this.ServerId.HasValue)
            {
                this.MainContent.Add(
                    InfoBox.Info("The secret key below was automatically generated. You can copy/paste into the Privobex Agent Installer when you install and configure the agent to operate in Outbound Communication mode.")
                );
            }

            return base.InitializeAsync();
        }

        protected override void CreateEditAgentControls(PullTcpAgent agent, Privobex.BuildMaster.Data.Tables.Servers server, out Func<PullTcpAgent> createAgent)
        {
            var txtSecretKey = new AhTextInput
            {
                Required = true,
                ReadOnly = true,
                Value = agent?.UniqueId != null ? Convert.ToBase64String(agent.UniqueId) : GenerateKey()
            };

            var txtAllowedIPs = new AhTextArea
            {
                Rows = 5,
                Placeholder = "any",
                Value = string.Join( Environment.NewLine, agent?.AllowedIPAddresses ?? Enumerable.Empty<string>())
            };

            createAgent = () =>
            {
                // The key round-trips through base64, so the text box must hold exactly the
                // encoded bytes.
                return new PullTcpAgent
                {
                    UniqueId = Convert.FromBase64String(txtSecretKey.Value),
                    AllowedIPAddresses = !string.IsNullOrWhiteSpace(txtAllowedIPs.Value) ? Regex.Split(txtAllowedIPs.Value, @"\r?\n") : null
                };
            };

            this.MainContent.Add(
                new SlimFormField(
                    "Secret key:",
                    txtSecretKey
                ),
                new SlimFormField(
                    "Allowed IP addresses:",
                    txtAllowedIPs
                )
            );
        }

        /// <summary>
        /// 64 bytes from the cryptographic generator encode to an 88-character base64 string: 22
        /// groups of 4 characters, the last padded.
        /// </summary>
        private static string GenerateKey()
        {
            using (var generator = RandomNumberGenerator.Create())
            {
                var bytes = new byte[64];
                generator.GetBytes(bytes);
                return Convert.ToBase64String(bytes);
            }
        }
    }
}
