/*
 * Lets a security administrator turn integrated authentication on or off. Before showing the
 * setting, it requires either a logon user name in the request items or a server-software value
 * beginning with "Privobex-IWS". If neither holds, it shows a warning and only a close button.
 * Otherwise it explains the feature, shows a checkbox preset from configuration, and Save writes
 * the checkbox state back to configuration and closes the modal.
 */
using System;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security.UserDirectories
{
    [SecuredTaskRequired(BuildMasterSecuredTask.AccessSecuritySettings)]
    [ModalPage(Width = 640, Height = 300)]
    [PageTitle("Toggle Integrated Authentication")]
    [CanonicalUrl("/administration/security/toggle-integrated-authentication")]
    internal sealed class ToggleIntegratedAuthenticationPage : BuildMasterSimplePage
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ToggleIntegratedAuthenticationPage>();
        protected override void CreateChildControls()
        {
            // A missing server variable becomes an empty string, so the StartsWith test below runs
            // without a null check.
            var serverSoftware = this.Context.Request.ServerVariables["SERVER_SOFTWARE"] ?? string.Empty;
            // Null when the request items have no entry under this key.
            var logonUser = this.Context.Items["ORIGINAL_LOGON_USER"]?.ToString();

            // Blocks only when both hold, so either a non-empty logon user or a matching server
            // prefix (ignoring case) lets the page go on; with the prefix alone, the bold name
            // below is empty.
            if (string.IsNullOrEmpty(logonUser) && !serverSoftware.StartsWith("Privobex-IWS", StringComparison.OrdinalIgnoreCase))
            {
                this.MainContent.Add(
                    new InfoBox(InfoBoxType.Warning, new P("The LOGON_USER server variable is not available. Make sure Windows Authentication is enabled in this website in IIS to use integrated authentication.")),
                    new ActionButtonContainer(new CloseModalButtonLink())
                );
                // Stops before the checkbox and Save button are added, so the setting cannot be
                // changed from this state.
                return;
            }

            this.MainContent.Add(
                new InfoBox(
                    InfoBoxType.Information,
                    new P("Integrated authentication allows you to authenticate with this software using your workstation's credentials. When enabled, you will no longer get login prompts from this software, and be automatically logged in as: ", new B(logonUser))
                )
            );

            var chkEnabled = new AhCheckboxInput
            {
                LabelText = "Enable integrated authentication",
                Checked = BuildMasterConfig.Web.IntegratedAuthenticationEnabled
            };

            var btnSave = new PostBackButtonLink("Save", () =>
            {
                // The checkbox state is written straight to configuration; there is no validation
                // step.
                BuildMasterConfig.Web.IntegratedAuthenticationEnabled = chkEnabled.Checked;
                this.CloseModalWindow(true);
            });

            this.MainContent.Add(
                new P(chkEnabled),
                new ActionButtonContainer(btnSave, new CloseModalButtonLink())
            );
        }
    }
}
