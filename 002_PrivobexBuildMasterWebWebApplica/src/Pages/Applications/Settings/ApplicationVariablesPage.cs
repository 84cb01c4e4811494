/*
 * Shows an application's variables under its navigation banner, with the settings tabs above them
 * and the Variables tab selected. The listing itself comes from a VariableSummary limited to the
 * page's application.
 */
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.Security;
using Privobex.Web.Controls.Layout;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Settings
{
    /// <summary>
    /// The application's variables, on the settings tab that ApplicationSettingsTabs links to.
    /// </summary>
    [ApplicationCanonicalUrl("/settings/variables")]
    [PageTitle("Application Variables")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ViewVariables)]
    internal sealed class ApplicationVariablesPage : ApplicationSimplePageBase
    {
        public static string BuildUrl(int applicationId)
        {
            return BuildBaseUrl<ApplicationVariablesPage>(applicationId);
        }

        protected override void CreateChildControls()
        {
            // The tabs and the summary both take this.ApplicationId, so both stay on the
            // application from the URL.
            this.MainContent.Add(
                new ApplicationNavigationBanner(this.ApplicationId, this.Title),
                new ContentContainer(
                    new ApplicationSettingsTabs(ApplicationSettingsTabs.SelectedTab.Variables, this.ApplicationId),
                    new VariableSummary(Application_Id: this.ApplicationId)
                )
            );
        }
    }
}
