/*
 * Shows which setup template an application was created from and offers a Finish Setup button. The
 * page reads the application's stored configuration, finds the template by name among all setup
 * templates and shows its title. The button's postback clears the template name, writes the
 * configuration back with the application's other fields, invalidates the application cache and
 * redirects to the overview page. The configuration object built while the controls are created is
 * the same one the click handler changes later.
 */
using System.Linq;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.SetupTemplates;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Settings
{
    /// <summary>
    /// Where the overview sends a new application (no releases yet) that has a setup template:
    /// the template is named, and finishing the setup clears it so the overview shows again.
    /// </summary>
    [ApplicationCanonicalUrl("/settings/setup")]
    [PageTitle("Application Setup")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageApplication)]
    internal sealed class ApplicationSetupPage : ApplicationSimplePageBase
    {
        public static string BuildUrl(ApplicationId applicationId) => BuildBaseUrl<ApplicationSetupPage>(applicationId);

        protected override void CreateChildControls()
        {
            var application = this.ApplicationInfo;
            var config = ApplicationConfiguration.TryCreate(application) ?? new ApplicationConfiguration();
            // Template names are matched case-insensitively. When no template matches, or the
            // configuration has no template name, FirstOrDefault leaves templateData at its
            // default.
            var templateData = DB.SetupTemplates_GetSetupTemplates().FirstOrDefault(t => string.Equals(t.SetupTemplate_Name, config.QuickSettingsTemplateName, System.StringComparison.OrdinalIgnoreCase));
            // When TryCreate gives null, the raw template name from the configuration is shown
            // instead. If that name is also null, the info box shows "(none)".
            var templateTitle = SetupTemplate.TryCreate(templateData)?.Title ?? config.QuickSettingsTemplateName;

            var btnFinish = new PostBackButtonLink
            {
                InnerText = "Finish Setup",
                Click = () =>
                {
                    // Only QuickSettingsTemplateName changes. The name, description and group are
                    // passed through from the loaded application, so the edit keeps them.
                    config.QuickSettingsTemplateName = null;
                    DB.Applications_EditApplication(
                        (int?)this.ApplicationId,
                        application.Application_Name,
                        application.Application_Description,
                        application.ApplicationGroup_Id,
                        null,
                        null,
                        Persistence.SerializeToPersistedObjectXml(config),
                        null
                    );
                    // The cache is invalidated after the write, so later reads of the application
                    // info see the cleared template name.
                    ApplicationCache.Invalidate();
                    this.RedirectAndCompleteRequest(ApplicationOverviewPage.BuildUrl(this.ApplicationId));
                }
            };

            this.MainContent.Add(
                new ApplicationNavigationBanner(this.ApplicationId, this.Title),
                new ContentContainer(
                    InfoBox.Info(
                        new P("This application was set up with the ", new B(templateTitle ?? "(none)"), " setup template and has no releases yet.")
                    ),
                    new ActionButtonContainer(btnFinish)
                )
            );
        }
    }
}
