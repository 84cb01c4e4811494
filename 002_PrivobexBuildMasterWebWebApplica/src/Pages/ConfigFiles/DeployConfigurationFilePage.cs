/*
 * A modal page for deploying one stored version of a configuration file instance to a chosen
 * server, with a live preview. The constructor wires three lazy accessors to one shared database
 * lookup keyed by the ConfigurationFileId query-string argument. CreateChildControls builds the
 * form and a Deploy postback that re-checks privileges, serializes a DeployConfigFileExecution
 * into a manual execution, and closes the modal with the execution progress URL. A startup script
 * gets the control IDs and a data URL for PreviewConfigFile. PreviewConfigFile renders the file
 * through ConfigurationFileDeployer and returns either the text or the errors, plus the last
 * deployed directory and file name for that server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.UI;
using Privobex.BuildMaster.ConfigurationFiles;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.ManualExecutions;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.ExecutionEngine.Variables;
using static Privobex.PrivobexLib;
using static Privobex.PrivobexLib.Util;
using Privobex.IO;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using ConfigFile = Privobex.BuildMaster.Data.Tables.ConfigurationFiles_Extended;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ConfigFiles
{
    /// <summary>
    /// The modal opens at no less than 640 by 480.
    /// </summary>
    [ModalPageAttribute(MinimumWidth = 640, MinimumHeight = 480)]
    [CanonicalUrl("/configuration-files/deploy")]
    internal sealed class DeployConfigurationFilePage : BuildMasterSimplePage, ISecuredByApplicationShim, IPrivilegesValidator
    {
        /// <summary>
        /// All three lazy fields read the same one-time query result, so the file row, its
        /// instances and its versions stay consistent within a request.
        /// </summary>
        private Lazy<ConfigFile> getConfigFile;
        private Lazy<IEnumerable<Data.Tables.ConfigurationFileInstances_Extended>> getConfigInstances;
        private Lazy<IEnumerable<Data.Tables.ConfigurationFileVersions_Combined>> getConfigVersions;

        public DeployConfigurationFilePage()
        {
            // getConfigInfo is a captured local, so the stored procedure runs at most once, on the
            // first access to any of the three lazies. ConfigurationFileId is read at that moment,
            // not at construction, so it is already bound by then.
            var getConfigInfo = new Lazy<Data.DB.Outputs.ConfigurationFiles_GetConfigurationFile>(() => Data.DB.ConfigurationFiles_GetConfigurationFile(this.ConfigurationFileId, null));
            // First() throws if the lookup returned no file row, so an unknown ID fails here
            // rather than later with a null.
            this.getConfigFile = new Lazy<ConfigFile>(() => getConfigInfo.Value.ConfigurationFiles_Extended.First());
            this.getConfigInstances = new Lazy<IEnumerable<Data.Tables.ConfigurationFileInstances_Extended>>(() => getConfigInfo.Value.ConfigurationFileInstances_Extended);
            this.getConfigVersions = new Lazy<IEnumerable<Data.Tables.ConfigurationFileVersions_Combined>>(() => getConfigInfo.Value.ConfigurationFileVersions_Combined);
        }

        [QueryStringArgument]
        public int ConfigurationFileId { get; set; }

        /// <summary>
        /// Reading this loads the configuration file, and the file's application scopes page-level
        /// security.
        /// </summary>
        int? ISecuredByApplicationShim.ApplicationId => this.getConfigFile.Value.Application_Id;

        public static string BuildUrl(int configurationFileId) => HttpArgumentProvider.BuildUrl<DeployConfigurationFilePage>(Arg("ConfigurationFileId", configurationFileId));

        protected override void IncludePageClientResources()
        {
            base.IncludePageClientResources();
            this.IncludeClientResource(ControlResources.jstree);
        }

        protected override void CreateChildControls()
        {
            var configFile = this.getConfigFile.Value;
            // Only non-template instances that have at least one version are deployable. This is a
            // deferred query, so each enumeration re-filters the cached list.
            var instances = this.getConfigInstances.Value.Where(i => !i.Template_Indicator && i.LatestVersion_Version_Number != null);
            // Versions are listed newest first.
            var versions = this.getConfigVersions.Value.OrderByDescending(v => v.Version_Number);

            this.Title = "Deploy " + (configFile.ConfigurationFile_Name ?? configFile.FilePath_Text);

            // With nothing deployable, only a message and a close button are shown, and the form
            // is never built.
            if (!instances.Any())
            {
                this.MainContent.Add(
                    new InfoBox(InfoBoxType.Information, new P("There are no active instances available to deploy for this configuration file.")),
                    new ActionButtonContainer(new CloseModalButtonLink())
                );
                return;
            }

            var ctlError = new InfoBox { Visible = false };

            // Each server is listed only if the user may deploy artifacts to it.
            var ddlServer = new SelectList(
                Data.DB.Servers_GetServers()
                .Where(s => WebUserContext.CanPerformTask(BuildMasterSecuredTask.Deployment_DeployArtifacts, serverId: s.Server_Id))
                .Select(s => new SelectListItem(s.Server_Name, s.Server_Id.ToString()))
            )
            {
                ID = "ddlServer",
            };

            var ddlInstance = new SelectList { ID = "ddlInstance" };
            // Instances are filtered per application and environment. The instance name is both
            // label and value, and the Deploy handler matches it back case-insensitively.
            ddlInstance.Items.AddRange(instances.Where(i => WebUserContext.CanPerformTask(BuildMasterSecuredTask.Deployment_DeployArtifacts, applicationId: i.Application_Id, environmentId: i.Environment_Id))
                                                            .Select(i => new SelectListItem(i.Instance_Name, i.Instance_Name)));

            var ddlVersion = new SelectList { ID = "ddlVersion" };
            // A label looks like "#3 - " followed by a short relative creation time, and the value
            // is just "3".
            ddlVersion.Items.AddRange(versions.Select(v => new SelectListItem("#" + v.Version_Number + " - " + v.Version_CreatedOn_Date.FormatUtcDateTime(DateTimeFormat.RelativeTimeShort), v.Version_Number.ToString())));

            var txtDeployPath = new AhTextInput()
            {
                Required = true,
                IsIdRequired = true
            };
            // The file name is optional. The placeholder shows the configuration file's own path
            // as the value used when it is left blank.
            var txtFileName = new AhTextInput()
            {
                Placeholder = configFile.FilePath_Text,
                IsIdRequired = true
            };
            var ctlPreview = new Pre { ID = "ctlPreview" };

            var btnCancel = new CloseModalButtonLink();

            var btnDeploy = new PostBackButtonLink()
            {
                InnerText = "Deploy",
                Click = () =>
                {
                    // Nothing happens if page validation fails or the posted server value is not
                    // an integer.
                    if (!this.IsValid || !int.TryParse(ddlServer.SelectedValue, out int serverId))
                        return;

                    var server = Data.DB.Servers_GetServer(serverId).Servers.FirstOrDefault();
                    if (server == null)
                        throw new InvalidOperationException("Invalid server ID");

                    // The posted instance must match one of the deployable instances, whether or
                    // not the user can deploy it.
                    var instance = instances.FirstOrDefault(i => i.Instance_Name.Equals(ddlInstance.SelectedValue, StringComparison.OrdinalIgnoreCase));
                    if (instance == null)
                        throw new InvalidOperationException("Instance not found.");

                    // Posted values are not limited to the rendered options, so both the server
                    // and the instance's application and environment are checked again before
                    // anything is created.
                    WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Deployment_DeployArtifacts, serverId: server.Server_Id);
                    WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Deployment_DeployArtifacts, applicationId: instance.Application_Id, environmentId: instance.Environment_Id);

                    var customDeploy = new DeployConfigFileExecution
                    {
                        ConfigFileId = this.ConfigurationFileId,
                        InstanceName = ddlInstance.SelectedValue,
                        Version = int.Parse(ddlVersion.SelectedValue),
                        DeployPath = txtDeployPath.Value,
                        FileName = string.IsNullOrEmpty(txtFileName.Value) ? null : txtFileName.Value,
                        ServerId = serverId
                    };

                    // The execution payload is the XML-persisted DeployConfigFileExecution, and
                    // the returned execution ID drives the redirect.
                    int executionId = Data.DB.Executions_CreateManualExecution(
                        "Deploy Configuration File",
                        Persistence.SerializeToPersistedObjectXml(customDeploy),
                        BuildMasterConfig.Service.HighAvailabilityMode
                    ).Value;

                    // The modal closes and hands back the progress page URL for the new execution.
                    this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(executionId));
                }
            };

            this.MainContent.Add(
                ctlError,
                new SlimFormField("Server:", ddlServer),
                new SlimFormField("Version:", ddlVersion),
                new SlimFormField("Instance:", ddlInstance),
                new SlimFormField("Target directory:", txtDeployPath),
                new SlimFormField("Target file name:", txtFileName),
                new SlimFormField("Preview:", ctlPreview),
                new ActionButtonContainer(btnDeploy, btnCancel)
            );

            // The script needs the server-assigned element IDs; txtDeployPath and txtFileName are
            // both forced to have one.
            this.HeadContent.Add(
                new RenderJQueryDocReadyDelegator(w =>
                {
                    // Writes BmDeployConfigurationFilePage_Init({...}); into document-ready,
                    // passing selectors built from the controls' IDs.
                    w.Write("BmDeployConfigurationFilePage_Init(");
                    JavaScript.WriteJson(
                        w,
                        new
                        {
                            configFileId = this.ConfigurationFileId,
                            previewUrl = DynamicHttpHandling.GetJavascriptDataUrl(new Func<int, string, int, int, object>(PreviewConfigFile)),
                            ddlServer = "#" + ddlServer.ID,
                            ddlInstance = "#" + ddlInstance.ID,
                            ddlVersion = "#" + ddlVersion.ID,
                            ctlPreview = "#" + ctlPreview.ID,
                            txtDeployPath = "#" + txtDeployPath.ID,
                            txtFileName = "#" + txtFileName.ID
                        }
                    );
                    w.Write(");");
                })
            );
        }

        /// <summary>
        /// ForceManualTaskValidation pairs with the explicit privilege check inside the method,
        /// made once the version's application and environment are known.
        /// </summary>
        [AjaxMethod]
        [ForceManualTaskValidation]
        private static async Task<object> PreviewConfigFile(int configFileId, string instanceName, int serverId, int versionNumber)
        {
            IList<Data.Tables.ConfigurationFileVersions_Extended> configFileVersion = await  Data.DB.ConfigurationFiles_GetConfigurationFileVersionAsync(configFileId, instanceName, versionNumber);
            // First() throws if no version matches the ID, instance and number.
            var configFile = configFileVersion.First();

            // The preview requires Deployment_CreateExecutions for the version's application and
            // environment, not the DeployArtifacts right used by the page.
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Deployment_CreateExecutions, applicationId: configFile.Application_Id, environmentId: configFile.Environment_Id);

            var errors = new List<string>();

            var deployer = new ConfigurationFileDeployer(
                 new ConfigurationFileDeploymentOptions
                 {
                     ConfigurationFileId = configFileId,
                     InstanceName = instanceName,
                     VersionNumber = versionNumber
                 }
            );
            // Messages at Warning level or above are collected and reported as errors. Lower
            // levels are dropped.
            deployer.MessageLogged += (s, e) =>
            {
                if (e.Level >= Privobex.Diagnostics.MessageLevel.Warning)
                    errors.Add(e.Message);
            };

            var buffer = new StringWriter();
            bool success;

            // Any exception while rendering becomes a failed result with its message, so the AJAX
            // call still returns the usual shape.
            try
            {
                // The same context object serves as both context arguments of WriteAsync.
                var context = new ManualConfigurationFileDeploymentContext(configFile, serverId);
                success = await deployer.WriteAsync(context, context, buffer);
            }
            catch (Exception ex)
            {
                success = false;
                errors.Add(ex.Message);
            }

            // Only the most recent deployment of this file to the chosen server is fetched. Its
            // path supplies default values for the directory and file name fields.
            IList<Data.Tables.ConfigurationFileDeployments_Extended> lastDeployment = await Data.DB.ConfigurationFiles_GetConfigurationFileDeploymentsAsync(configFile.Application_Id, configFileId, serverId: serverId, topRows: 1);

            string deployTo = lastDeployment.FirstOrDefault()?.DeployedTo_Path;

            // With no prior deployment, or an empty path, both parts are empty strings. Otherwise
            // the path is split into its directory and file name parts with PathEx.
            string deployPath = string.IsNullOrEmpty(deployTo) ? string.Empty : PathEx.GetDirectoryName(deployTo);
            string fileName = string.IsNullOrEmpty(deployTo) ? string.Empty : PathEx.GetFileName(deployTo);

            if (success)
            {
                // The writer is flushed before its text is read.
                buffer.Flush();
                return new { success = true, preview = buffer.ToString(), filePath = deployPath, fileName };
            }
            else
            {
                // The errors list carries the warnings and any exception message gathered above.
                return new { success = false, errors, filePath = deployPath, fileName };
            }
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {
            // This page-level check loads instances, including templates and unversioned ones, and
            // admits the user if any one of them is deployable by them.
            var instances = this.getConfigInstances.Value;

            // first verify this user can do anything
            if (!instances.Any(i => WebUserContext.CanPerformTask(BuildMasterSecuredTask.Deployment_DeployArtifacts, applicationId: i.Application_Id, environmentId: i.Environment_Id)))
                throw new SecuredTaskDeniedException(BuildMasterSecuredTask.Deployment_DeployArtifacts, WebUserContext.UserInfo.Name);
        }

        /// <summary>
        /// Loads the page's companion script, which defines BmDeployConfigurationFilePage_Init.
        /// </summary>
        protected override void AddSideBySideResources() => this.IncludeClientResource(new JavascriptResource("/pages/configfiles/deployconfigurationfilepage.cs.js"));
    }
}
