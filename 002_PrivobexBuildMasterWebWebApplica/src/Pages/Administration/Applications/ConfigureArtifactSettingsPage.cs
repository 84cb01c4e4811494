/*
 * Renders a modal settings form that turns artifact creation on or off and chooses where artifacts
 * are stored: on disk at a base path, or in a ProGet asset directory secure resource. The controls
 * start from the current BuildMasterConfig.Artifacts values. Hideable wrappers tie warnings and
 * fields to the checkbox and the storage dropdown. A server validator checks the chosen mode
 * before the save action writes mode, resource name and base path back to the configuration and
 * closes the modal.
 */
using System.IO;
using System.Linq;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Web.WebApplication.Pages.SecureResources;
using Privobex.Extensions.SecureResources;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Applications
{
    /// <summary>
    /// Opening the page requires the ManageSettings task, and it is shown as a modal.
    /// </summary>
    [CanonicalUrl("/administration/artifacts/configuration")]
    [PageTitle("Configure Artifacts Settings")]
    [Privobex.Security.SecuredTaskRequired(BuildMasterSecuredTask.ManageSettings)]
    [ModalPage]
    internal sealed class ConfigureArtifactSettingsPage : BuildMasterSimplePage
    {
        /// <summary>
        /// The artifacts overview page uses this URL for its "Change Settings" button, and the
        /// secure-resource link below uses it as the page to return to.
        /// </summary>
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ConfigureArtifactSettingsPage>();

        protected override void CreateChildControls()
        {
            // The checkbox is ticked for every mode except Disabled, so Disabled is expressed by
            // the checkbox rather than by a dropdown option.
            var chkEnableArtifacts = new AhCheckboxInput("Allow artifacts to be created on builds")
            {
                Checked = BuildMasterConfig.Artifacts.Mode != ArtifactStorageMode.Disabled
            };

            var txtArtifactsBasePath = new AhTextInput
            {
                Value = BuildMasterConfig.Artifacts.BasePath
            };

            // Items hold the enum names as values, so the save action and the validator compare
            // against ArtifactStorageMode.X.ToString().
            var ddlStorageMode = new Select
            {
                Items =
                {
                    new Option("File system (default)", ArtifactStorageMode.File.ToString()),
                    new Option("ProGet Asset Directory", ArtifactStorageMode.ProGetAssetDirectory.ToString()),
                },
                SelectedValue = BuildMasterConfig.Artifacts.Mode.ToString()
            };

            // Only global secure resources whose instance type is exactly
            // ProGetAssetDirectorySecureResource are listed, each by its qualified name.
            var ddlResource = new Select(
                from res in Privobex.SDK.GetSecureResources(new Privobex.Extensibility.SecureResources.ResourceResolutionContext(ApplicationId.Global))
                where res.InstanceType == typeof(ProGetAssetDirectorySecureResource)
                select new Option(res.QualifiedName)
            )
            {
                SelectedValue = BuildMasterConfig.Artifacts.SecureResourceName
            };
            // The resource dropdown and the "create a resource" warning are mutually exclusive:
            // with zero matching resources only the warning shows.
            ddlResource.Visible = ddlResource.Items.Count > 0;
            var proGetWarning = new InfoBox(InfoBoxType.Warning,
                    "You need to ",
                    new A(EditSecureResourcePage.BuildUrl(typeof(ProGetAssetDirectorySecureResource), ApplicationId.Global, BuildUrl()), "create a Asset Directory Resource"),
                    " before configuring this storage mode.")
                {
                    Visible = !ddlResource.Visible
                };

            // The first warning is shown while artifacts are enabled and the second while they are
            // disabled, so exactly one of them appears.
            this.MainContent.Add(
                new Hideable(
                    InfoBox.Warning("Changing storage options will ", new B("not"), " move artifact files; unless you move these files, you will get errors when downloading or deploying existing artifacts.")
                    )
                {
                    Hideable.ShowIfChecked(chkEnableArtifacts)
                },
                new Hideable(
                    InfoBox.Warning("When this feature is disabled, new artifacts cannot be created; however, existing artifacts will still be displayed and may be downloaded or deployed.")
                    )
                {
                    Hideable.HideIfChecked(chkEnableArtifacts)
                },
                new SlimFormField("Enable artifacts:", chkEnableArtifacts),
                new Hideable(
                    new Div(
                        new SlimFormField(
                            "Artifact storage:",
                            ddlStorageMode,
                            new SimpleServerValidator(() =>
                            {
                                // The ProGet mode cannot be saved when no asset directory resource
                                // exists, because the dropdown would have no value to store.
                                if (ddlStorageMode.SelectedValue == ArtifactStorageMode.ProGetAssetDirectory.ToString() &&
                                    ddlResource.Items.Count == 0)
                                {
                                    return new Privobex.Web.ValidationResults(false, $"You need to create an Asset Directory resource.");
                                }
                                // In file mode the path must already exist as a directory visible
                                // to the server process. Directory.Exists also returns false for
                                // an empty or inaccessible path.
                                if (ddlStorageMode.SelectedValue == ArtifactStorageMode.File.ToString() &&
                                    !Directory.Exists(txtArtifactsBasePath.Value))
                                {
                                    return new Privobex.Web.ValidationResults(false, "Cannot access the specified path.");
                                }
                                // Relies on a conversion from bool to a successful validation
                                // result.
                                return true;
                            })),
                        new Hideable(new SlimFormField("Asset directory:",
                            ddlResource, proGetWarning))
                        {
                            Hideable.ShowIf(ddlStorageMode, ArtifactStorageMode.ProGetAssetDirectory.ToString())
                        },
                        new Hideable(new SlimFormField("Disk path:",
                            txtArtifactsBasePath))
                        {
                            Hideable.ShowIf(ddlStorageMode, ArtifactStorageMode.File.ToString())
                        }
                    )
                )
                {
                    Hideable.ShowIfChecked(chkEnableArtifacts)
                },
                new ActionButtonContainer(
                    new PostBackButtonLink
                    (
                        text: "Save Changes",
                        action: () =>
                        {
                            // If any validator failed, nothing is written and the modal stays
                            // open.
                            if (!this.IsValid)
                                return;

                            // Example: with the checkbox cleared the mode becomes Disabled
                            // whatever the dropdown shows. With it ticked, "ProGetAssetDirectory"
                            // maps to that mode and any other value maps to File.
                            BuildMasterConfig.Artifacts.Mode = chkEnableArtifacts.Checked
                                ? (ddlStorageMode.SelectedValue == ArtifactStorageMode.ProGetAssetDirectory.ToString()
                                    ? ArtifactStorageMode.ProGetAssetDirectory
                                    : ArtifactStorageMode.File)
                                : ArtifactStorageMode.Disabled;
                            // Both the resource name and the base path are saved in every mode, so
                            // the unused one keeps its value for a later switch.
                            BuildMasterConfig.Artifacts.SecureResourceName = ddlResource.SelectedValue;
                            BuildMasterConfig.Artifacts.BasePath = txtArtifactsBasePath.Value;
                            this.CloseModalWindow(true);
                        }
                    ),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
