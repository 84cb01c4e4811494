/*
 * Modal form for the agent listener settings stored in BuildMasterConfig.Agents: the enabled flag,
 * the port and the certificate thumbprint. The port and thumbprint fields appear only while the
 * enabled checkbox is checked. Saving writes the values and closes the modal, which lets the
 * dashboard that opened it refresh.
 */
using System;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.AgentListener
{
    [ModalPage]
    [PageTitle("Configure Agent Listener")]
    [CanonicalUrl("/administration/agent-listener/config")]
    [SecuredTaskRequired(BuildMasterSecuredTask.AdministerAgents)]
    internal sealed class ConfigureAgentListenerPage : BuildMasterSimplePage
    {
        public static string BuildUrl()
        {
            return Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<ConfigureAgentListenerPage>();
        }

        protected override void CreateChildControls()
        {
            // Pre-filled from the current configuration, as are the port and thumbprint inputs
            // below.
            var chkEnabled = new AhCheckboxInput
            {
                LabelText = "Listen for connections",
                Checked = BuildMasterConfig.Agents.ListenerEnabled
            };

            var txtThumbprint = new AhTextInput
            {
                Value = BuildMasterConfig.Agents.ListenerCertificateThumbprint,
                Required = true,
                Placeholder = "SHA1 hash of the installed certificate"
            };

            var txtPort = new AhTextInput
            {
                Value = BuildMasterConfig.Agents.ListenerPort.ToString(),
                Type = Privobex.Web.ValidationType.Integer,
            };

            this.MainContent.Add(
                InfoBox.Info(
                    "Configuring Otter to listen for Privobex Agents requires that an open port and a certificate to be installed, ",
                    "See the ",
                    PrivobexDocsLink.Agents("Agents Documentation"),
                    " to learn more."
                ),
                new SlimFormField("Enabled:", chkEnabled),
                new Hideable(
                    new Div(
                        new SlimFormField(
                            "Listen on port:",
                            txtPort
                        ),
                        new SlimFormField(
                            "Certificate thumbprint:",
                            txtThumbprint
                        )
                    )
                )
                {
                    // Client-side toggle: the port and thumbprint block shows only while
                    // chkEnabled is checked.
                    Hideable.ShowIf(chkEnabled, "checked")
                },
                new ActionButtonContainer(
                    new PostBackButtonLink("Save", () =>
                    {
                        // When enabled, the thumbprint is trimmed and the port parsed. Both are
                        // written before the flag is turned on.
                        if (chkEnabled.Checked)
                        {
                            BuildMasterConfig.Agents.ListenerCertificateThumbprint = txtThumbprint.Value.Trim();
                            BuildMasterConfig.Agents.ListenerPort = int.Parse(txtPort.Value);
                            BuildMasterConfig.Agents.ListenerEnabled = true;
                        }
                        else
                        {
                            // Disabling changes only the flag; the stored port and thumbprint stay
                            // as they were.
                            BuildMasterConfig.Agents.ListenerEnabled = false;
                        }

                        this.CloseModalWindow();
                    }),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
