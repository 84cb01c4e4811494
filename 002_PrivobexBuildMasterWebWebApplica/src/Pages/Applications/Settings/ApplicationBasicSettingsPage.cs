/*
 * Edits an application's name, Markdown description and group membership on the Basic tab of its
 * settings. The name field is required and rejects a name that the application cache maps to a
 * different application. Saving writes the three values through Applications_EditApplication, then
 * invalidates both the application cache and the user-context cache so later requests see the
 * change.
 */
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.Layout;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.PageFree;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;


namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Settings
{
    [ApplicationCanonicalUrl("/settings/basic")]
    [PageTitle("Basic Application Settings")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageApplication)]
    internal sealed class ApplicationBasicSettingsPage : ApplicationSimplePageBase
    {
        public static string BuildUrl(int applicationId)
        {
            return BuildBaseUrl<ApplicationBasicSettingsPage>(applicationId);
        }

        protected override void CreateChildControls()
        {
            var app = this.ApplicationInfo;

            var txtApplicationName = new AhTextInput
            {
                Required = true,
                Value = app.Application_Name,
                ServerValidate = val =>
                {
                    // The lookup is by name. A miss falls back to this application's own id, so
                    // unused names and the current name both pass. For example, application 4
                    // taking a name held by application 9 compares 9 with 4 and fails.
                    var existingApp = BuildMaster.ApplicationCache.GetApplication(val);
                    if ((existingApp?.Application_Id ?? this.ApplicationId) != this.ApplicationId)
                    {
                        return new ValidationResults(false, "Application names must be unique");
                    }
                    return default(ValidationResults);
                }
            };

            var txtApplicationDescription = new MarkdownTextInput
            {
                Text = app.Application_Description
            };

            // The picker starts on the current group name. On save, GetOrCreateApplicationGroup
            // turns its value into the group id passed to the edit call.
            var ddlApplicationGroup = new Controls.ApplicationGroupPicker
            {
                Value = app.ApplicationGroup_Name
            };

            var btnSave = new PostBackButtonLink
            {
                InnerText = "Save Basic Settings",
                Click = () =>
                {
                                // If any validator, including the name uniqueness check, failed,
                                // nothing is written.
                                if (!this.IsValid)
                                    return;

                                // Only the name, description and group come from this form. The
                                // remaining settings arguments are passed as null.
                                BuildMaster.Data.DB.Applications_EditApplication(
                                        applicationId: this.ApplicationId,
                                        applicationName: txtApplicationName.Value,
                                        applicationDescription: txtApplicationDescription.Text,
                                        applicationGroup_Id: ddlApplicationGroup.GetOrCreateApplicationGroup(),
                                        extensionConfigurerArgs: null,
                                        packageNameFormatString: null,
                                        changeScriptPath: null,
                                        stepDefinitionsPath: null
                                    );

                                // Name validation reads the application cache, so invalidating it
                                // after the write lets later checks and pages see a rename.
                                BuildMaster.ApplicationCache.Invalidate();
                                Privobex.Security.UserContext.InvalidateCache();
                }
            };

            this.MainContent.Add (
                new ApplicationNavigationBanner(this.ApplicationId, this.Title),
                new ContentContainer (
                    new ApplicationSettingsTabs(ApplicationSettingsTabs.SelectedTab.Basic, this.ApplicationId),
                    new TitledContainer("Basic Settings",
                        new SlimFormField("Application name:", txtApplicationName),
                        new SlimFormField("Application description:", txtApplicationDescription)
                        {
                            HelpText = "Application description is rendered using Markdown."
                        },
                        new SlimFormField("Group membership:", ddlApplicationGroup)
                    )
                    {
                        // The container is floated full-width, and the Div that follows clears the
                        // float so the save button renders below it.
                        Style = "width: 100%; float: left; margin-right: 20px;"
                    },
                    new Div(" ") { Style = "clear: both; " },
                    new ActionButtonContainer(btnSave)
                )
            );
        }
    }
}
