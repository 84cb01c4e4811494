/*
 * Renders a client-side list of one application's configuration files and serves the data behind
 * it. The constructor adds a Knockout container whose start arguments carry the application id, a
 * data URL bound to GetConfigFiles, a create link and permission flags. GetConfigFiles loads
 * files, instances, versions and modified instances in one query and groups the last three under
 * each file by file id. ConfigFileInfo turns each group into display fields, page URLs, recent
 * versions with compare links and permission flags. ConfigFileInstanceInfo supplies those flags
 * from per-environment task checks for the current web user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.Data;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Handlers;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ConfigFiles
{
    internal sealed class ConfigFileList : Element
    {
        public int ApplicationId { get; set; }
        public bool ShowDeployables { get; set; }

        public ConfigFileList() : base("uninclused")
        {
            // The argument lambda captures this, so ApplicationId and ShowDeployables are read
            // when the lambda runs, not when the constructor runs; values set after construction
            // are therefore seen.
            var s = new KnockoutContainer(this.GetType())
            {
                EntryPoint = "BmConfigFileList_Init",
                GetInputArguments = c => new
                {
                    appId = this.ApplicationId,
                    url = DynamicHttpHandling.GetJavascriptDataUrl(new Func<int, bool, object>(GetConfigFiles)),
                    createUrl = CreateOrEditConfigurationFilePage.BuildUrl(this.ApplicationId),
                    elmId = c.ID,
                    showDeployables = ShowDeployables,
                    canCreate = CanCreate(this.ApplicationId),
                    canApprove = WebUserContext.CanPerformTask(Privobex.Security.BuildMasterSecuredTask.Approve)
                }
            };
            this.Controls.Add(s);
        }

        /// <summary>
        /// True if the user may modify configuration files in at least one environment of the
        /// application. Any stops at the first true check; with no environments the result is
        /// false.
        /// </summary>
        private static bool CanCreate(int applicationId)
        {
            return DB.Environments_GetEnvironments()
                .Select(e => WebUserContext.CanPerformTask(Privobex.Security.BuildMasterSecuredTask.ModifyConfigurationFile, applicationId: applicationId, environmentId: e.Environment_Id))
                .Any(t=>t);
        }

        protected override IEnumerable<ClientResource> GetClientResources()
        {
            yield return PrivobexLibWebCR.inedojq_frameddialog;
        }

        [AjaxMethod]
        private static object GetConfigFiles(int applicationId, bool includeInactive)
        {
            // Deleted files are requested too, so inactive files can be shown when includeInactive
            // is true.
            var results = DB.ConfigurationFiles_GetConfigurationFiles(
                Application_Id: applicationId,
                IncludeDeleted_Indicator: YNIndicator.True,
                IncludeDeployments_Indicator: YNIndicator.True,
                IncludeVersions_Indicator: YNIndicator.True);

            var configFiles = results.ConfigurationFiles_Extended;

            // Each GroupJoin keeps every file even when it has no matching rows, giving it an
            // empty group. The sort puts active files first, because descending order places true
            // before false, then orders by name and deployable name.
            return new
            {
                totalRows = configFiles.Count(c => c.Active_Indicator == false),
                dataRows = configFiles.Where(c => includeInactive || c.Active_Indicator)
                    .GroupJoin(results.ConfigurationFileInstances_Extended, c => c.ConfigurationFile_Id, i => i.ConfigurationFile_Id, (c, fileInstances) => new { c, fileInstances})
                    .GroupJoin(results.ConfigurationFileVersions_Combined, a => a.c.ConfigurationFile_Id, v => v.ConfigurationFile_Id, (a, fileVersions) => new { a.c, a.fileInstances, fileVersions })
                    .GroupJoin(results.ConfigurationFileVersions_ModifiedInstances, a => a.c.ConfigurationFile_Id, m => m.ConfigurationFile_Id, (a, modifiedInstances) => new ConfigFileInfo (a.c, a.fileInstances, a.fileVersions, modifiedInstances))
                    .OrderByDescending(c => c.active)
                    .ThenBy(c => c.name)
                    .ThenBy(c => c.deployableName)
            };
        }

        private static string GetDeploymentText(ConfigurationFileDeployments_Extended deployment)
        {
            var how = deployment.Execution_Id.HasValue
                ? deployment.Release_Name + " Build " + deployment.Build_Number
                : "Manually" + PrivobexLib.Util.ConcatNE(" by ", deployment.DeployedBy_User_Name);

            return deployment.Environment_Name + " - " + how + ", " + WUtil.FormatUtcDateTime(deployment.DeployedOn_Date);
        }

        private sealed class ConfigFileInfo
        {
            private int applicationId;
            public ConfigFileInfo(ConfigurationFiles_Extended configFile, IEnumerable<ConfigurationFileInstances_Extended> instances, IEnumerable<ConfigurationFileVersions_Combined> versions, IEnumerable<ConfigurationFileVersions_ModifiedInstances> modifiedInstances)
            {
                this.id = configFile.ConfigurationFile_Id;
                // Falls back to the file path when the file has no name.
                this.name = configFile.ConfigurationFile_Name ?? configFile.FilePath_Text;
                this.description = configFile.Description_Text;
                this.active = configFile.Active_Indicator;
                this.applicationId = configFile.Application_Id;
                this.deployableName = configFile.Deployable_Name;
                this.deployedDate = configFile.LatestDeployment_DeployedOn_Date.FormatUtcDateTime();
                this.deployedServer = configFile.LatestDeployment_Server_Name;

                // Built from all instances, inactive ones included, so changes on inactive
                // instances still map to an environment. Instance names must be unique ignoring
                // case, or ToDictionary throws.
                var instanceIds = instances.ToDictionary(i => i.Instance_Name, i => i.Environment_Id, StringComparer.OrdinalIgnoreCase);

                // Only active instances are kept. Non-template instances come first, since false
                // sorts before true, then the order goes by display sequence and name.
                this.instances = instances.Where(i => i.Active_Indicator).OrderBy(i => i.Template_Indicator).ThenBy(i => i.Display_Sequence).ThenBy(i => i.Instance_Name)
                    .Select(i => new ConfigFileInstanceInfo(i)).ToArray();

                // Pairs each version with the instance changes that share its version number,
                // newest first. Only the first five survive Take(5).
                this.versions = versions
                    .GroupJoin(modifiedInstances, v => v.Version_Number, i => i.Version_Number, (v, versionChanges) => new { v, versionChanges })
                    .OrderByDescending(a => a.v.Version_Number)
                    .Select(a => new
                    {
                        ver = a.v.Version_Number,
                        changes = a.versionChanges.OrderBy(i => i.Instance_Name)
                            .Select(i => new { i, environmentId = instanceIds.GetValueOrDefault(i.Instance_Name) })
                            .Select(c => new { c.i, c.environmentId, canView = c.i.Version_Number > 1 && WebUserContext.CanPerformTask(Privobex.Security.BuildMasterSecuredTask.ViewConfigurationFile, applicationId: configFile.Application_Id, environmentId: c.environmentId) })
                            .Select(c => new { name = c.i.Instance_Name, url = c.canView ? CompareConfigurationFileVersionsPage.BuildUrl(a.v.ConfigurationFile_Id, c.i.Instance_Name, c.i.Version_Number - 1, c.i.Instance_Name, c.i.Version_Number) : null }),
                        created = a.v.Version_CreatedOn_Date.FormatUtcDateTime(DateTimeFormat.ShortDateTime),
                        by = a.v.Version_CreatedBy_User_Name
                    })
                    .Take(5)
                    .ToArray();
            }

            public int id { get; }
            public string name { get; }
            public string description { get; }
            public bool active { get; }
            public string deployableName { get; }
            public string deployedDate { get; }
            public string deployedServer { get; }
            /// <summary>
            /// The URL properties build links from the file id on each read and hold no state.
            /// </summary>
            public string editUrl => EditConfigurationFilePage.BuildUrl(this.id);
            public string deployUrl => DeployConfigurationFilePage.BuildUrl(this.id);
            public string historyUrl => ConfigurationFileDeploymentHistoryPage.BuildUrl(applicationId, configurationFileId: this.id);
            /// <summary>
            /// Links to the version history only when the user can view at least one active
            /// instance; otherwise it returns "#".
            /// </summary>
            public string versionsUrl => instances.Any(i => i.CanView()) ? AllConfigurationFileVersionsPage.BuildUrl(applicationId, configurationFileId: this.id, instanceName: null) : "#";
            public string restoreUrl => RestoreConfigurationFilePage.BuildUrl(this.id);
            public ConfigFileInstanceInfo[] instances { get; }
            public Array versions { get; }
            /// <summary>
            /// Re-evaluated on every read, calling the permission checks each time. Because
            /// &amp;&amp; binds tighter than ||, edit is true when some active instance is
            /// editable, or when there are no active instances and CanCreate allows modifying in
            /// any environment.
            /// </summary>
            public object permissions => new
            {
                edit = instances.Any(i => i.CanEdit()) || !instances.Any() && CanCreate(applicationId),
                deploy = instances.Any(i => i.CanDeploy()),
            };
        }

        /// <summary>
        /// Wraps one instance row and exposes its name, template flag and the three task checks,
        /// all scoped to the instance's application and environment.
        /// </summary>
        private sealed class ConfigFileInstanceInfo
        {
            private ConfigurationFileInstances_Extended i;

            public ConfigFileInstanceInfo(ConfigurationFileInstances_Extended i)
            {
                this.i = i;
            }
            public string name => i.Instance_Name;
            public bool isTemplate => i.Template_Indicator;

            /// <summary>
            /// Each check queries WebUserContext on every call; nothing is cached.
            /// </summary>
            public bool CanView() => WebUserContext.CanPerformTask(Privobex.Security.BuildMasterSecuredTask.ViewConfigurationFile, applicationId: i.Application_Id, environmentId: i.Environment_Id);
            public bool CanEdit() => WebUserContext.CanPerformTask(Privobex.Security.BuildMasterSecuredTask.ModifyConfigurationFile, applicationId: i.Application_Id, environmentId: i.Environment_Id);
            public bool CanDeploy() => WebUserContext.CanPerformTask(Privobex.Security.BuildMasterSecuredTask.CreateConfigurationFileExecution, applicationId: i.Application_Id, environmentId: i.Environment_Id);
        }
    }
}
