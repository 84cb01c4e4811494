/*
 * Edits the automatic infrastructure sync settings held in BuildMasterConfig.InfrastructureSync.
 * The instance drop-down offers only secure resources whose instance type is
 * BuildMasterSecureResource or OtterSecureResource, and each control starts from the current
 * configuration. Save writes all four settings back and tells the service to reapply its
 * configuration. When no suitable resource exists, a warning with a link to the secure resources
 * page takes the place of the drop-down.
 */
using System.Linq;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.SecureResources;
using Privobex.Extensibility.Credentials;
using Privobex.Extensions.SecureResources;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Infrastructure
{
    [ModalPage(Width = 600, Height = 400)]
    [PageTitle("Automatic Infrastructure Sync Settings")]
    [CanonicalUrl("/administration/infrastructure/sync-settings")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ImportExportInfrastructure)]
    internal sealed class InfrastructureSyncSettingsPage : BuildMasterSimplePage
    {
        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<InfrastructureSyncSettingsPage>();
        }

        protected override void CreateChildControls()
        {
            // Each option's value is the resource's qualified name, so the saved setting can be
            // matched back to select the current resource the next time the page opens.
            var ddlResources = new Select(SDK.GetSecureResources().Where(c => c.InstanceType == typeof(BuildMasterSecureResource) || c.InstanceType == typeof(OtterSecureResource)).Select(c => new Option(c.Name, c.QualifiedName)))
            {
                SelectedValue = BuildMasterConfig.InfrastructureSync.SecureResourceName
            };
            var chkEnabled = new AhCheckboxInput
            {
                LabelText = "Enabled - automatically synchronize infrastructure from an external BuildMaster/Otter host",
                Checked = BuildMasterConfig.InfrastructureSync.Enabled
            };

            var chkDryRun = new AhCheckboxInput
            {
                LabelText = "Enabled - do not save any changes during synchronization",
                Checked = BuildMasterConfig.InfrastructureSync.DryRun
            };

            var ctlError = new InfoBox(InfoBoxType.Error) { Visible = false };

            var btnSave = new PostBackButtonLink("Save", () =>
            {
                // ShowBanner and Enabled are both set from the one Enabled checkbox, so the banner
                // is shown exactly when sync is on.
                BuildMasterConfig.InfrastructureSync.ShowBanner = chkEnabled.Checked;
                BuildMasterConfig.InfrastructureSync.Enabled = chkEnabled.Checked;
                BuildMasterConfig.InfrastructureSync.DryRun = chkDryRun.Checked;
                // If the selected value does not parse as a credential name, the null-conditional
                // leaves SecureResourceName null rather than throwing.
                BuildMasterConfig.InfrastructureSync.SecureResourceName = CredentialName.TryParse(ddlResources.SelectedValue)?.FullName;
                // The running service caches its configuration: it reads the new settings again.
                BuildMasterServiceMessenger.ReapplyConfiguration();

                this.CloseModalWindow();
            });

            this.MainContent.Add(
                ctlError,
                InfoBox.Info(
                    new P(
                        "Infrastructure Synchronization will connect this BuildMaster instance to either a BuildMaster or Otter instance, pull configuration from that instance, and updates the infrastructure configuration as needed. See our",
                        PrivobexDocsLink.InfrastructureSync("Infrastructure Synchronization Documentation"),
                        " to learn more."
                    )
                ),
                new SlimFormField("Automatic sync:", chkEnabled),
                new SlimFormField("Instance to sync:",
                    new Div(ddlResources) { Visible = ddlResources.Items.Count > 0 },
                    new InfoBox(
                        "A BuildMaster or Otter ",
                        new A(ListSecureResourcesPage.BuildUrl()) { Target = "_top" }.AddText("secure resource"),
                        " is required."
                    )
                    { Visible = ddlResources.Items.Count == 0, BoxType = InfoBoxType.Warning }
                ),
                new SlimFormField("Dry run mode:", chkDryRun),
                new ActionButtonContainer(btnSave, new CloseModalButtonLink())
            );
        }
    }
}
