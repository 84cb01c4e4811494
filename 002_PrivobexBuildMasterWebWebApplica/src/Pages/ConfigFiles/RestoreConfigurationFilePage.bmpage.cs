/*
 * Shows a modal that confirms restoring a configuration file and requires the
 * ManageConfigurationFiles task. The file row is loaded lazily by ConfigurationFileId, and the
 * same row feeds the application security check, the title, and the update call. Clicking the
 * button writes the file's stored fields back through the update procedure and closes the modal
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
    [CanonicalUrl("/applications/configuration-files/restore-file")]
    [Privobex.Security.SecuredTaskRequired(Privobex.Security.BuildMasterSecuredTask.ManageConfigurationFiles)]
    internal sealed class RestoreConfigurationFilePage : BuildMasterSimplePage, Web.Security.ISecuredByApplicationShim
    {
        /// <summary>
        /// Holds the lazily loaded extended row, so the security check and rendering share one
        /// query.
        /// </summary>
        private readonly Lazy<ConfigurationFiles_Extended> getConfigFile;

        public RestoreConfigurationFilePage()
        {
            var getConfigInfo = new Lazy<ConfigurationFiles_GetConfigurationFile>(() => DB.ConfigurationFiles_GetConfigurationFile(this.ConfigurationFileId, null));
            // First() throws when no row exists for the id.
            this.getConfigFile = new Lazy<ConfigurationFiles_Extended>(() => getConfigInfo.Value.ConfigurationFiles_Extended.First());
        }

        [Privobex.Web.HttpArgs.QueryStringArgument]
        public int ConfigurationFileId { get; set; }
        /// <summary>
        /// Application-scoped permission checks use the owning application of the file.
        /// </summary>
        int? Web.Security.ISecuredByApplicationShim.ApplicationId => this.getConfigFile.Value.Application_Id;

        public static string BuildUrl(int configurationFileId)
        {
            return Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<RestoreConfigurationFilePage>(Arg(nameof(RestoreConfigurationFilePage.ConfigurationFileId), configurationFileId));
        }

        protected override void CreateChildControls()
        {
            var configFile = this.getConfigFile.Value;

            // The title is shown both as the page title and as the confirm button's text.
            this.Title = "Restore " + (configFile.ConfigurationFile_Name ?? configFile.FilePath_Text);

            var btnRestore = new PostBackButtonLink
            {
                InnerText = this.Title,
                Click = () =>
                {
                    // The update passes the literal "Y" together with the name, path, description
                    // and deployable id that configFile held when the page was built. No new
                    // values come from the form.
                    DB.ConfigurationFiles_UpdateConfigurationFile(this.ConfigurationFileId, "Y", configFile.ConfigurationFile_Name, configFile.FilePath_Text, configFile.Description_Text, configFile.Deployable_Id);
                    this.CloseModalWindowWithArgs(true);
                }
            };

            this.MainContent.Add(
                new InfoBox(
                    InfoBoxType.Info,
                    new P
                    {
                        "Are you sure you want to retore the ",
                        new B(configFile.ConfigurationFile_Name ?? configFile.FilePath_Text),
                        " configuration file?"
                    }
                ),
                new ActionButtonContainer(
                    btnRestore,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
