/*
 * Confirms and performs the purge of one configuration-file instance in a modal window. The file
 * and instance rows come from one lazily run database lookup shared by two lazies, which also
 * supply the application and environment ids for the security interfaces. The page shows a warning
 * naming the instance. The purge button's postback calls the database purge and closes the modal
 * with a true result.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using System;
using System.Linq;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ConfigFiles
{
    [ModalPage(Width = 512, MinimumHeight = 300)]
    [CanonicalUrl("/applications/configuration-files/purge-instance")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ConfigurationFile_Delete)]
    internal sealed class PurgeConfigurationFileInstancePage : BuildMasterSimplePage, ISecuredByApplicationShim, ISecuredByEnvironment
    {
        private Lazy<ConfigurationFiles_Extended> getConfigFile;
        private Lazy<ConfigurationFileInstances_Extended> getInstance;

        public PurgeConfigurationFileInstancePage()
        {
            // Deferred until first use, so ConfigurationFileId is already bound from the query
            // string. Both lazies below share this one call.
            var getConfigInfo = new Lazy<Data.DB.Outputs.ConfigurationFiles_GetConfigurationFile>(() => DB.ConfigurationFiles_GetConfigurationFile(this.ConfigurationFileId));
            this.getConfigFile = new Lazy<ConfigurationFiles_Extended>(() => getConfigInfo.Value.ConfigurationFiles_Extended.First());
            // The instance name is matched case-insensitively. First() throws if no instance
            // matches, which also stops the environment check.
            this.getInstance = new Lazy<ConfigurationFileInstances_Extended>(() => getConfigInfo.Value.ConfigurationFileInstances_Extended.First(i => string.Equals(i.Instance_Name, this.InstanceName, StringComparison.OrdinalIgnoreCase)));
        }

        [QueryStringArgument]
        public int ConfigurationFileId { get; set; }

        [QueryStringArgument]
        public string InstanceName { get; set; }

        int? ISecuredByApplicationShim.ApplicationId => this.getConfigFile.Value.Application_Id;
        int? ISecuredByEnvironment.EnvironmentId => this.getInstance.Value.Environment_Id;

        public static string BuildUrl(int configurationFileId, string instanceName) => HttpArgumentProvider.BuildUrl<PurgeConfigurationFileInstancePage>(Arg("ConfigurationFileId", configurationFileId), Arg("InstanceName", instanceName));

        protected override void CreateChildControls()
        {
            var configFile = this.getConfigFile.Value;
            var instance = this.getInstance.Value;
            // Falls back to the file path when the file has no name, for example "Purge
            // /web.config (Prod)".
            this.Title = $"Purge {(configFile.ConfigurationFile_Name ?? configFile.FilePath_Text)} ({instance.Instance_Name})";

            var purge = new PostBackButtonLink
            {
                InnerText = "Purge " + instance.Instance_Name + " Instance",
                Class = "button solid red",
                Click = () =>
                {
                    // Purges using the query string InstanceName as given rather than the matched
                    // row's name. Passing true to CloseModalWindowWithArgs gives the opener a true
                    // result after the purge.
                    DB.ConfigurationFiles_PurgeConfigurationFileInstance(this.ConfigurationFileId, this.InstanceName, true);
                    this.CloseModalWindowWithArgs(true);
                }
            };

            this.MainContent.Add(
                InfoBox.Warning(
                    new P("Are you sure you want to purge the ", new B(instance.Instance_Name), " instance of " + (configFile.ConfigurationFile_Name ?? configFile.FilePath_Text) + "? ", "This will remove any historical data related to the instance and unlink any template instances assigned to it."),
                    new P("This cannot be undone.")
                ),
                new ActionButtonContainer(
                    purge,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
