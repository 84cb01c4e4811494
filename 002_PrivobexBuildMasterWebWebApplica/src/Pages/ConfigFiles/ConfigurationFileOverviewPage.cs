/*
 * Renders the configuration file overview page for one application: a title built from the
 * application name, the navigation banner and a list of that application's configuration files.
 * The same application id is exposed through the security interface.
 */
using System;
using System.Web.UI;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.Security;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ConfigFiles
{
    [ApplicationCanonicalUrl("/configuration-files")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ViewConfigurationFiles)]
    internal sealed class ConfigurationFileOverviewPage : ApplicationSimplePageBase, ISecuredByApplicationShim
    {
        /// <summary>
        /// Exposes the page's application id through the interface as a nullable value.
        /// </summary>
        int? ISecuredByApplicationShim.ApplicationId => this.ApplicationId;
        public static string BuildUrl(int applicationId)
        {
            return BuildBaseUrl<ConfigurationFileOverviewPage>(applicationId);
        }

        protected override void CreateChildControls()
        {
            // The title is set before the banner is built because the banner takes it as an
            // argument.
            this.Title = this.ApplicationInfo.Application_Name + " Configuration Files";

            this.MainContent.Add(
                new ApplicationNavigationBanner(this.ApplicationId, this.Title),
                new ContentContainer(
                    new ConfigFileList
                    {                        
                        ApplicationId = this.ApplicationId,
                        ShowDeployables = BuildMasterConfig.Legacy.Deployables
                    }
                )
             );
        }
    }
}
