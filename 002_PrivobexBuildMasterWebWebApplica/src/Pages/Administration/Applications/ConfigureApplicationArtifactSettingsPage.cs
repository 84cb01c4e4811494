/*
 * Edits one application's artifact storage settings in a modal form and saves them in the
 * application's serialized configuration. The first dropdown picks one of three states: inherit
 * the system configuration, override to enabled, or override to disabled. Only the enabled state
 * reveals the storage-mode choice and the fields for that mode. Saving maps the form back onto the
 * configuration, rewrites the application record from cached values, and invalidates the
 * application cache.
 */
using System.Linq;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.SecureResources;
using Privobex.Extensibility.SecureResources;
using Privobex.Extensions.SecureResources;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Applications
{
    [Privobex.Security.SecuredTaskRequired(BuildMasterSecuredTask.ManageOtherSettings)]
    [CanonicalUrl("/administration/artifacts/application-configuration")]
    [PageTitle("Configure Artifact Hosting")]
    [ModalPage]
    internal sealed class ConfigureApplicationArtifactSettingsPage : BuildMasterSimplePage, ISecuredByApplication
    {
        [IdQueryStringArgument]
        public ApplicationId ApplicationId { get; set; }

        public static string BuildUrl(ApplicationId applicationId)
        {
            return HttpArgumentProvider.BuildUrl<ConfigureApplicationArtifactSettingsPage>(Arg(nameof(ApplicationId), applicationId));
        }

        protected override void CreateChildControls()
        {
            // Returns null when the application has no stored configuration. Both the initial
            // selections and the save handler rely on that.
            var appConfig = ApplicationConfiguration.TryCreate(this.ApplicationId);
            // Maps the stored mode to one of three option values. Null means inherit (empty
            // value), Disabled means "unincluse", and any other mode means "incluse". For example,
            // a stored ProGetAssetDirectory mode preselects "incluse".
            var ddlSettings = new Select(
                new Option("Use system-level configuration", string.Empty),
                new Option("Override: Enable for this application", "incluse"),
                new Option("Override: Disable for this application", "unincluse")
            )
            {
                SelectedValue = appConfig != null && appConfig.ArtifactStorageMode != null
                    ? (appConfig.ArtifactStorageMode == ArtifactStorageMode.Disabled ? "unincluse" : "incluse")
                    : string.Empty
            };

            var ddlStorageMode = new Select(
                new Option("File system (default)", ArtifactStorageMode.FileSystem.ToString()),
                new Option("ProGet Asset Directory", ArtifactStorageMode.ProGetAssetDirectory.ToString())
            )
            {
                // Matches an option only when the stored mode is FileSystem or
                // ProGetAssetDirectory.
                SelectedValue = appConfig?.ArtifactStorageMode.ToString()
            };

            // Lists only the secure resources, resolved for this application, whose instance type
            // is ProGetAssetDirectorySecureResource. Each one is offered by its qualified name.
            var ddlResource = new Select(
                from res in SDK.GetSecureResources(new ResourceResolutionContext(this.ApplicationId))
                where res.InstanceType == typeof(ProGetAssetDirectorySecureResource)
                select new Option(res.QualifiedName)
            )
            {
                SelectedValue = appConfig?.ArtifactStorageResourceName
            };
            // With no such resources, the dropdown is hidden and the warning below is shown in its
            // place.
            ddlResource.Visible = ddlResource.Items.Count > 0;

            // The link opens the resource editor for the asset-directory type and also passes this
            // page's URL.
            var warning = new InfoBox(InfoBoxType.Warning, new object[] { "You need to ", new A(EditSecureResourcePage.BuildUrl(typeof(ProGetAssetDirectorySecureResource), this.ApplicationId, BuildUrl(this.ApplicationId)), "create a Asset Directory Resource"), " before configuring this storage mode." })
            {
                Visible = !ddlResource.Visible
            };

            var assetDirectoryField = new Hideable(
                new SlimFormField("Asset directory:", ddlResource, warning)
            );
            // The asset-directory field appears only while ProGetAssetDirectory is the selected
            // storage mode.
            assetDirectoryField.Add(Hideable.ShowIf(ddlStorageMode, ArtifactStorageMode.ProGetAssetDirectory.ToString()));

            // Shows the system-wide base path as read-only text for the file-system mode.
            var diskPathField = new Hideable(
                new SlimFormField("Disk path:", BuildMasterConfig.Artifacts.BasePath)
            );
            diskPathField.Add(Hideable.ShowIf(ddlStorageMode, ArtifactStorageMode.FileSystem.ToString()));

            var storageFields = new Hideable(
                new Div(
                    new SlimFormField("Artifact storage:", ddlStorageMode, new SimpleServerValidator(() => (((ddlStorageMode.SelectedValue == ArtifactStorageMode.ProGetAssetDirectory.ToString()) && ddlResource.Items.Count == 0) ? new ValidationResults(false, "You need to create an Asset Directory resource.") : (ValidationResults)true))),
                    assetDirectoryField,
                    diskPathField
                )
            );
            // The storage fields appear only for the enable override.
            storageFields.Add(Hideable.ShowIf(ddlSettings, "incluse"));

            this.MainContent.Add(
                new SlimFormField("Artifact settings:", ddlSettings),
                storageFields,
                new ActionButtonContainer(
                    new PostBackButtonLink("Save Changes", () =>
                    {
                        // The configuration is created only when saving, so opening the form never
                        // writes anything.
                        if (appConfig == null)
                        {
                            appConfig = new ApplicationConfiguration();
                        }

                        if (ddlSettings.SelectedValue == "incluse")
                        {
                            // Any storage value other than ProGetAssetDirectory saves as
                            // FileSystem. The selected resource name is stored in both cases.
                            appConfig.ArtifactStorageMode = ddlStorageMode.SelectedValue == ArtifactStorageMode.ProGetAssetDirectory.ToString() ? ArtifactStorageMode.ProGetAssetDirectory : ArtifactStorageMode.FileSystem;
                            appConfig.ArtifactStorageResourceName = ddlResource.SelectedValue;
                        }
                        else if (ddlSettings.SelectedValue == "unincluse")
                        {
                            appConfig.ArtifactStorageMode = ArtifactStorageMode.Disabled;
                            appConfig.ArtifactStorageResourceName = null;
                        }
                        else
                        {
                            // Clearing both values makes the application inherit the system
                            // configuration again.
                            appConfig.ArtifactStorageMode = null;
                            appConfig.ArtifactStorageResourceName = null;
                        }

                        var app = ApplicationCache.GetApplication(this.ApplicationId);
                        // Passes the cached name, description, group, numbering scheme and raft
                        // back unchanged, so only the configuration XML changes.
                        DB.Applications_EditApplication(this.ApplicationId, app.Application_Name, app.Application_Description, app.ApplicationGroup_Id, null, app.BuildNumber_Scheme_Name, Persistence.SerializeToPersistedObjectXml(appConfig), app.Raft_Name);
                        // Clears the cache so later reads pick up the new configuration.
                        ApplicationCache.Invalidate();
                        // Closes the modal and passes true to the close call.
                        this.CloseModalWindow(true);
                    }),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
