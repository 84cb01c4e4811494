/*
 * Builds the advanced settings form for one application and handles its posted actions. It clears
 * the application cache, then loads the application row and its parsed configuration, and creates
 * input controls prefilled from both before laying them out in the main content. The save handler
 * copies the control values back into that same configuration object. It writes the object as XML,
 * with the build scheme and raft, inside one database transaction, then clears caches and reloads
 * the page. Restore and Deactivate change the application's active flag and redirect back here;
 * the other links open separate pages.
 */
using System.Linq;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.SetupTemplates;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Applications;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.SetupTemplates;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Settings;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications;

/// <summary>
/// Represents a page that is used to configure application settings. A/K/A Advanced Application Settings.
/// </summary>
[CanonicalUrl("/settings/advanced")]
[SecuredTaskRequired(BuildMasterSecuredTask.ManageApplicationAdvanced)]
[ApplicationNavigationCategory(Controls.CoreLayout.PrimaryApplicationNavigationCategory.Settings)]
[PageTitle("Advanced Application Settings")]
internal sealed class AdvancedApplicationSettingsPage : BuildMasterSimplePage, IApplicationHandler
{
    /// <summary>
    /// Identifies the application whose row, settings and URLs this page uses; every database call
    /// and redirect below reads it.
    /// </summary>
    public ApplicationId ApplicationId { get; set; }

    /// <summary>
    /// Used by the Restore and Deactivate handlers to redirect back to this same page for the same
    /// application.
    /// </summary>
    public static string BuildUrl(ApplicationId applicationId) => BuildUrlBase<AdvancedApplicationSettingsPage>(applicationId);

    protected override void CreateChildControls()
    {
        // Clears the cache before the lookup below so the row reflects changes made by a previous
        // request, such as Restore or Deactivate, which both redirect here.
        ApplicationCache.Invalidate();

        var application = ApplicationCache.GetApplication(this.ApplicationId);
        // When TryCreate returns null, a default configuration is used instead, so the controls
        // always have values to show and the save handler has an object to fill.
        var appConfig = ApplicationConfiguration.TryCreate(application) ?? new ApplicationConfiguration();

        var chkAllowInternalIssues = new AhCheckboxInput { LabelText = "Allow issues to be created in the internal issue tracker", Checked = appConfig.AllowBuildMasterIssues };

        // The empty first item stays at index 0 because the templates are inserted from index 1;
        // choosing it means no template, and the save handler turns its empty value into null.
        var ddlSetupTemplate = new SelectList(new SelectListItem(string.Empty));
        // Only active templates that SetupTemplate.TryCreate can parse are listed. Each shows its
        // Title, or its name when Title is null. The saved template is preselected by a
        // case-insensitive name match, so a stored "web" selects a template named "Web".
        ddlSetupTemplate.Items.InsertRange(
            1,
            DB.SetupTemplates_GetSetupTemplates()
                .Where(data => data.Active_Indicator)
                .Select(data => new { data, temp = SetupTemplate.TryCreate(data) })
                .Where(a => a.temp != null)
                .Select(
                    a => new SelectListItem(
                        a.temp.Title ?? a.data.SetupTemplate_Name,
                        a.data.SetupTemplate_Name,
                        a.data.SetupTemplate_Name.Equals(appConfig.QuickSettingsTemplateName, System.StringComparison.OrdinalIgnoreCase)
                    )
                )
        );

        var btnSaveChanges = new PostBackButtonLink { InnerText = "Save Application Settings" };
        // Reactivates the application, then redirects and completes the request, so the reloaded
        // page hides the inactive warning and shows Deactivate again.
        var btnRestore = new PostBackButtonLink(
            "Restore Application",
            () =>
            {
                DB.Applications_ReactivateApplication(this.ApplicationId);
                Context.Response.RedirectAndCompleteRequest(BuildUrl(this.ApplicationId));
            }
        );
        var btnDeactivate = new PostBackButtonLink(
            "Deactivate",
            () =>
            {
                DB.Applications_DeactivateApplication(this.ApplicationId);
                Context.Response.RedirectAndCompleteRequest(BuildUrl(this.ApplicationId));
            }
        )
        {
            // Deactivate is shown only for an active application, while the Restore warning box
            // below is shown only for an inactive one, so exactly one of the two actions is
            // offered.
            Class = "button orange",
            Visible = application.Active_Indicator
        };

        // The option values are the scheme names stored on the application, and the same values
        // are sent back unchanged when saving.
        var ctlBuildScheme = new Select
        {
            new Option("Sequential per release", "Sequential"),
            new Option("Sequential per application", "Unique"),
            new Option("Date-based", "DateTimeBased")
        };
        // The current scheme is selected by matching the stored BuildNumber_Scheme_Name against
        // the option values.
        ctlBuildScheme.SelectedValue = application.BuildNumber_Scheme_Name;

        var txtDefaultReleaseTemplateName = new AhTextInput { Placeholder = "Default", Value = appConfig.DefaultReleaseTemplateName };
        // Option values are the enum member names from ToString, which is what Enum.Parse in the
        // save handler expects; the display text can change, but the values must stay enum names.
        var ddlReleaseSettings = new Select
        {
            new Option("Required (builds must be created in a release)", ReleaseUsageSettings.Required.ToString()),
            new Option("Optional (builds may be created without a release)", ReleaseUsageSettings.Optional.ToString()),
            new Option("Disabled (releases aren't used)", ReleaseUsageSettings.Disabled.ToString())
        };
        ddlReleaseSettings.SelectedValue = appConfig.ReleaseUsage.ToString();

        var chkDisplayConfigurationFiles = new AhCheckboxInput { LabelText = "Display \"Configuration\" tab and Configuration Files", Checked = appConfig.DisplayConfigurationFiles };
        var chkDisplayDatabases = new AhCheckboxInput { LabelText = "Display \"Database\" tab and Change Scripts", Checked = appConfig.DisplayDatabases };
        var chkDisplayIssues = new AhCheckboxInput { LabelText = "Display \"Issues\" under Releases and on other pages", Checked = appConfig.DisplayIssues };
        var chkDisplayPipelines = new AhCheckboxInput { LabelText = "Display \"Pipelines\" tab", Checked = appConfig.DisplayPipelines };
        var chkDisplayScripts = new AhCheckboxInput { LabelText = "Display \"Scripts\" tab", Checked = appConfig.DisplayScripts };

        // Lists every raft by name and preselects the application's current raft. The Raft field
        // below is hidden unless there are at least two rafts to choose from.
        var ddlRafts = new Select(DB.Rafts_GetRafts().Select(r => new Option(r.Raft_Name, r.Raft_Name)))
        {
            SelectedValue = application.Raft_Name
        };

        // Runs on postback of the Save button; the controls already hold the posted values at this
        // point.
        btnSaveChanges.ClickAsync = async () =>
        {
            // Stops without saving when any validator on the page fails.
            if (!this.IsValid)
                return;

            using (var db = new DB.Context())
            {
                // The edit runs inside a transaction; CommitTransaction is reached only if the
                // edit call does not throw.
                db.BeginTransaction();

                appConfig ??= new ApplicationConfiguration();
                // Trimming and then nulling an empty value means the blank first option, or
                // whitespace, is saved as "no setup template".
                appConfig.QuickSettingsTemplateName = AH.NullIf(ddlSetupTemplate.SelectedValue?.Trim(), string.Empty);
                appConfig.DisplayConfigurationFiles = chkDisplayConfigurationFiles.Checked;
                appConfig.DisplayDatabases = chkDisplayDatabases.Checked;
                appConfig.DisplayIssues = chkDisplayIssues.Checked;
                appConfig.DisplayPipelines = chkDisplayPipelines.Checked;
                appConfig.DisplayScripts = chkDisplayScripts.Checked;
                appConfig.AllowBuildMasterIssues = chkAllowInternalIssues.Checked;
                // An empty text box is saved as null rather than an empty string, and the
                // Placeholder above reads "Default" in that case.
                appConfig.DefaultReleaseTemplateName = AH.NullIf(txtDefaultReleaseTemplateName.Value, string.Empty);
                // Parsing fails only for a value that is not a member name, and the list above
                // supplies only member names.
                appConfig.ReleaseUsage = (ReleaseUsageSettings)System.Enum.Parse(typeof(ReleaseUsageSettings), ddlReleaseSettings.SelectedValue);

                // Name, description and group are passed through unchanged from the row loaded
                // when the page was built, so this form edits only the scheme, configuration and
                // raft. An empty raft selection is stored as null.
                await db.Applications_EditApplicationAsync(
                    this.ApplicationId,
                    application.Application_Name,
                    application.Application_Description,
                    application.ApplicationGroup_Id,
                    null,
                    ctlBuildScheme.SelectedValue,
                    Persistence.SerializeToPersistedObjectXml(appConfig),
                    AH.NullIf(ddlRafts.SelectedValue, string.Empty)
                );

                db.CommitTransaction();
            }

            // Both caches are cleared after the commit so later requests see the new settings.
            // Redirecting to the raw URL reloads the page with a fresh request, which rebuilds
            // every control from the saved data.
            ApplicationCache.Invalidate();
            WebUserContext.InvalidateCache();
            this.Context.Response.Redirect(this.Context.Request.RawUrl);
        };

        // The artifact field shows the application's own storage mode and resource name when a
        // mode is set, for example "Mode (overridden) Name". Otherwise it shows the system-wide
        // mode. The Purge modal sends the user to the overview page when it closes.
        MainContent.Add(
            new ApplicationNavigationBanner(this.ApplicationId, this.Title),
            new ContentContainer(
                new ApplicationSettingsTabs(ApplicationSettingsTabs.SelectedTab.Advanced, this.ApplicationId),
                new InfoBox(InfoBoxType.Warning, new P("This application is currently inactive and preserved for historical purposes. It will not appear in any lists or reports throughout BuildMaster."), new ActionButtonContainer(btnRestore)) { Visible = !application.Active_Indicator },
                new SlimFormField("Setup Template:", ddlSetupTemplate, new Div(new A(SetupTemplatesOverviewPage.BuildUrl(), "Edit Setup Templates...")))
                {
                    HelpText = "Defines and provides quick access to recommended settings ."
                },
                new SlimFormField(
                    "Builds:",
                    new Div(
                        new Div("Build number scheme:"),
                        ctlBuildScheme
                    )),
                new SlimFormField(
                    "Release:",
                    new Div(new Div("Release usage:"), new Div(ddlReleaseSettings)),
                    new Div(chkAllowInternalIssues),
                    new Div(new Div("Default release template name:"), new Div(txtDefaultReleaseTemplateName))
                ),
                new SlimFormField(
                    "Navigation/UI:",
                    new Div(chkDisplayIssues),
                    new Div(chkDisplayPipelines),
                    new Div(chkDisplayScripts),
                    new Div(chkDisplayConfigurationFiles),
                    new Div(chkDisplayDatabases),
                    new ModalHyperLink(EditPageDescriptionsPage.BuildUrl(this.ApplicationId), "Edit Build Page Description")
                )
                {
                    HelpText = "Customize which options you wish displayed to users of the application."
                },
                new SlimFormField(
                    "Artifact hosting:",
                    appConfig.ArtifactStorageMode.HasValue
                        ? $"{appConfig.ArtifactStorageMode} (overridden) {appConfig.ArtifactStorageResourceName}"
                        : $"{BuildMasterConfig.Artifacts.Mode} (system-level configuration)",
                    " ",
                    new A(ConfigureApplicationArtifactSettingsPage.BuildUrl(this.ApplicationId), "[change]").ToModalLink()
                ),
                new SlimFormField("Raft:", ddlRafts)
                {
                    Visible = ddlRafts.Items.Count > 1,
                    HelpText = "Updating an application's raft will not move contents to the new raft; change with caution."
                },
                new SlimFormField(
                    "Imported from:",
                    new Div($"{appConfig.ImportedPackageName} v{appConfig.ImportedPackageVersion}") { Visible = !string.IsNullOrEmpty(appConfig.ImportedPackageName) },
                    new Div("Not imported from an application template") { Visible = string.IsNullOrEmpty(appConfig.ImportedPackageName) },
                    new Div(new ModalHyperLink(ExportTemplatePage.BuildUrl(this.ApplicationId, false), "Export as Application Template...")),
                    new Div(new ModalHyperLink(ApplyTemplatePage.BuildUrl(this.ApplicationId), "Apply Template..."))
                ),
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        btnDeactivate,
                        new OpenModalButtonLink(PurgeApplicationPage.BuildUrl(this.ApplicationId.Id), "Purge...")
                        {
                            Class = "button red",
                            RedirectToOnClose = BuildMasterOverviewPage.BuildUrl()
                        }
                    ),
                    new OpenModalButtonLink(BackupApplicationsPage.BuildUrl(this.ApplicationId.Id), "Backup...") { Class = "button" },
                    btnSaveChanges
                )
            )
        );
    }
}
