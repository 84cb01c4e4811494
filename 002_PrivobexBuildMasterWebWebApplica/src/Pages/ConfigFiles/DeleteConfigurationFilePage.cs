/*
 * A modal page that confirms and performs the deactivation of a whole configuration file. The
 * constructor defers the file query through chained Lazies so the security shim and the page body
 * share one lookup. The button writes the file back with active flag "N" and its stored name,
 * path, description and deployable, so it can be restored; a purge link appears only for users
 * allowed the Delete task.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Security;
using Privobex.Data;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ConfigFiles
{
    [CanonicalUrl("/applications/configuration-files/delete-file")]
    [ModalPage(Width = 512, MinimumHeight = 300)]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageCodeDeployables)]
    internal sealed class DeleteConfigurationFilePage : BuildMasterSimplePage, ISecuredByApplicationShim
    {
        private readonly Lazy<ConfigurationFiles_Extended> getConfigFile;

        public DeleteConfigurationFilePage()
        {
            var getConfigInfo = new Lazy<DB.Outputs.ConfigurationFiles_GetConfigurationFile>(() => DB.ConfigurationFiles_GetConfigurationFile(this.ConfigurationFileId));
            // First throws if no file matches ConfigurationFileId, so a bad ID fails on first use,
            // including the security check.
            this.getConfigFile = new Lazy<ConfigurationFiles_Extended>(() => getConfigInfo.Value.ConfigurationFiles_Extended.First());
        }

        [QueryStringArgument]
        public int ConfigurationFileId { get; set; }

        /// <summary>
        /// The security check uses the application that owns the stored file.
        /// </summary>
        int? ISecuredByApplicationShim.ApplicationId => this.getConfigFile.Value.Application_Id;

        public static string BuildUrl(int configurationFileId)
        {
            return HttpArgumentProvider.BuildUrl<DeleteConfigurationFilePage>(
                SimplePageBase.Arg("ConfigurationFileId", configurationFileId)
            );
        }
        protected override void CreateChildControls()
        {
            var configFile = this.getConfigFile.Value;
            // Uses the alias when set, else the path, as in "Deactivate web.config".
            this.Title = "Deactivate " + (configFile.ConfigurationFile_Name ?? configFile.FilePath_Text);

            var deleteButton = new PostBackButtonLink
            {
                InnerText = this.Title,
                Click = delegate
                {
                    // Flag "N" deactivates the file; every other field is passed back as stored so
                    // nothing else changes.
                    DB.ConfigurationFiles_UpdateConfigurationFile(this.ConfigurationFileId, "N", configFile.ConfigurationFile_Name, configFile.FilePath_Text, configFile.Description_Text, configFile.Deployable_Id);
                    this.CloseModalWindowWithArgs(true);
                }
            };

            this.MainContent.Add(
                new InfoBox(
                    new P("Are you sure you want to delete the ", new B(configFile.ConfigurationFile_Name ?? configFile.FilePath_Text), " configuration file?"),
                    new P("This file can be restored later if necessary.")
                ),
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new ButtonLink(PurgeConfigurationFilePage.BuildUrl(this.ConfigurationFileId), "Purge Config File...") { Class = "button solid red" }
                    ) { Visible = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Delete) },
                    deleteButton,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
