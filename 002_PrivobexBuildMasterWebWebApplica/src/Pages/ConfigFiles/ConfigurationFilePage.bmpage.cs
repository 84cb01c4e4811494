/*
 * Shows a modal that confirms purging a single configuration file and requires the
 * ManageConfigurationFiles task. The file record is loaded lazily from the ConfigurationFileId
 * query-string argument. That one load serves both the application-scoped security check, through
 * ApplicationId, and the page text. Clicking the red button purges the file and closes the modal
 * with true.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using static Privobex.BuildMaster.Data.DB.Outputs;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ConfigFiles
{
    [ModalPage(Width = 512, MinimumHeight = 300)]
    [CanonicalUrl("/applications/configuration-files/purge-file")]
    [Privobex.Security.SecuredTaskRequired(Privobex.Security.BuildMasterSecuredTask.ManageConfigurationFiles)]
    internal sealed class PurgeConfigurationFilePage : BuildMasterSimplePage, Web.Security.ISecuredByApplicationShim
    {
        /// <summary>
        /// Holds the single extended row for the file; it is shared by the security shim and
        /// CreateChildControls, so the database is queried once.
        /// </summary>
        private readonly Lazy<ConfigurationFiles_Extended> getConfigFile;

        public PurgeConfigurationFilePage()
        {
            // The lambdas read ConfigurationFileId only when first evaluated, not while the
            // constructor runs.
            var getConfigInfo = new Lazy<ConfigurationFiles_GetConfigurationFile>(() => DB.ConfigurationFiles_GetConfigurationFile(this.ConfigurationFileId, null));
            // First() throws when the lookup returns no row, so an unknown id fails here instead
            // of rendering an empty page.
            this.getConfigFile = new Lazy<ConfigurationFiles_Extended>(() => getConfigInfo.Value.ConfigurationFiles_Extended.First());
        }

        [Privobex.Web.HttpArgs.QueryStringArgument]
        public int ConfigurationFileId { get; set; }
        /// <summary>
        /// The application that owns the file decides the application-level permission check.
        /// </summary>
        int? Web.Security.ISecuredByApplicationShim.ApplicationId => this.getConfigFile.Value.Application_Id;

        public static string BuildUrl(int configurationFileId)
        {
            return Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<PurgeConfigurationFilePage>(Arg(nameof(PurgeConfigurationFilePage.ConfigurationFileId), configurationFileId));
        }

        protected override void CreateChildControls()
        {
            var configFile = this.getConfigFile.Value;

            // The configuration file name is used when present; otherwise the file path stands in,
            // both here and in the warning text.
            this.Title = "Purge " + (configFile.ConfigurationFile_Name ?? configFile.FilePath_Text);

            var btnPurge = new PostBackButtonLink
            {
                InnerText = this.Title,
                Class = "button solid red",
                Click = () =>
                {
                    // Runs only on the button's postback, and the modal is closed only after the
                    // purge call returns.
                    DB.ConfigurationFiles_PurgeConfigurationFile(this.ConfigurationFileId);
                    this.CloseModalWindowWithArgs(true);
                }
            };

            this.MainContent.Add(
                InfoBox.Warning(
                    new P
                    {
                        "Are you sure you want to purge the ",
                        new B(configFile.ConfigurationFile_Name ?? configFile.FilePath_Text),
                        " configuration file? This will remove all instances and historical data related to it."
                    },
                    new P
                    {
                        "This cannot be undone."
                    }
                ),
                new ActionButtonContainer(
                    btnPurge,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
