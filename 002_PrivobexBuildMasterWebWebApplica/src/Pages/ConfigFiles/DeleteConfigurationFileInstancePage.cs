/*
 * A modal page that confirms and performs the soft deletion of one named instance of a
 * configuration file. The constructor chains Lazies so that a single file query feeds both the
 * file row and the matching instance row. The two security interfaces read the application and
 * environment from those rows. Deleting rewrites the instance with its active flag set to No and
 * every other field unchanged; a purge link is shown only to users allowed the Delete task.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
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
    [CanonicalUrl("/applications/configuration-files/delete-instance")]
    [ModalPage(Width = 512, MinimumHeight = 300)]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageCodeDeployables)]
    internal sealed class DeleteConfigurationFileInstancePage : BuildMasterSimplePage, ISecuredByApplicationShim, ISecuredByEnvironment
    {
        private readonly Lazy<ConfigurationFiles_Extended> getConfigFile;
        private readonly Lazy<ConfigurationFileInstances_Extended> getInstance;

        public DeleteConfigurationFileInstancePage()
        {
            // One query result shared by both Lazies below, so the file and instance come from the
            // same read.
            var getConfigInfo = new Lazy<DB.Outputs.ConfigurationFiles_GetConfigurationFile>(() => DB.ConfigurationFiles_GetConfigurationFile(this.ConfigurationFileId));
            this.getConfigFile = new Lazy<ConfigurationFiles_Extended>(() => getConfigInfo.Value.ConfigurationFiles_Extended.First());
            // The instance is matched by name case-insensitively; First throws if the file has no
            // instance with that name.
            this.getInstance = new Lazy<ConfigurationFileInstances_Extended>(() => getConfigInfo.Value.ConfigurationFileInstances_Extended.First(i => string.Equals(i.Instance_Name, this.InstanceName, StringComparison.OrdinalIgnoreCase)));
        }

        [QueryStringArgument]
        public int ConfigurationFileId { get; set; }
        [QueryStringArgument]
        public string InstanceName { get; set; }

        int? ISecuredByApplicationShim.ApplicationId => this.getConfigFile.Value.Application_Id;
        /// <summary>
        /// The environment check uses the instance's stored environment, which may be null for an
        /// instance with none.
        /// </summary>
        int? ISecuredByEnvironment.EnvironmentId => this.getInstance.Value.Environment_Id;

        public static string BuildUrl(int configurationFileId, string instanceName)
        {
            return HttpArgumentProvider.BuildUrl<DeleteConfigurationFileInstancePage>(
                SimplePageBase.Arg("ConfigurationFileId", configurationFileId),
                SimplePageBase.Arg("InstanceName", instanceName)
            );
        }
        protected override void CreateChildControls()
        {
            var configFile = this.getConfigFile.Value;
            var instance = this.getInstance.Value;

            // Uses the alias when set, else the path: path "web.config" with instance "Prod" gives
            // "Delete web.config (Prod)".
            this.Title = $"Delete {(configFile.ConfigurationFile_Name ?? configFile.FilePath_Text)} ({instance.Instance_Name})";

            var deleteButton = new PostBackButtonLink
            {
                InnerText = "Delete " + instance.Instance_Name + " Instance",
                Click = delegate
                {
                    // Sends the instance back with its current environment, template, transform
                    // and editor codes but flag No, which is why the instance can be restored
                    // later.
                    DB.ConfigurationFiles_UpdateConfigurationFileInstance(instance.ConfigurationFile_Id, instance.Instance_Name, instance.Environment_Id, YNIndicator.No, instance.Template_Instance_Name, instance.TransformType_Code, instance.EditorType_Code);
                    // Closes with true to signal to the opener that a change was made.
                    this.CloseModalWindowWithArgs(true);
                }
            };

            this.MainContent.Add(
                new InfoBox(
                    new P("Are you sure you want to delete the ", new B(instance.Instance_Name), " instance of " + (configFile.ConfigurationFile_Name ?? configFile.FilePath_Text) + "?"),
                    new P("This instance can be restored later if necessary.")
                ),
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new ButtonLink(PurgeConfigurationFileInstancePage.BuildUrl(this.ConfigurationFileId, this.InstanceName), "Purge Instance...") { Class = "button solid red" }
                    ) { Visible = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Delete) },
                        deleteButton,
                        new CloseModalButtonLink()
                )
            );
        }
    }
}
