/*
 * Stores an application's configuration files, their named instances, numbered versions of each
 * instance's contents, release-to-version links, and records of deployments to servers. Each read
 * builds one output object from several flat lists. Every list is filled by its own query: a
 * shared SELECT plus a WHERE, with rows related through ConfigurationFile_Id and Instance_Name.
 * Saving versions gives every instance in one call the same next version number and can point
 * releases at it in the same statement. The DB statics forward to Context.Default; several async
 * forms run the synchronous method through Task.Run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Data;

namespace Privobex.BuildMaster.Data
{
    partial class DB
    {
        public static partial class Outputs
        {
            /// <summary>
            /// Result of the single-file read. The lists are flat and linked only by
            /// ConfigurationFile_Id and, for instances and modified rows, Instance_Name.
            /// </summary>
            public sealed class ConfigurationFiles_GetConfigurationFile
            {
                public List<ConfigurationFiles_Extended> ConfigurationFiles_Extended { get; set; }
                public List<ConfigurationFileInstances_Extended> ConfigurationFileInstances_Extended { get; set; }
                /// <summary>
                /// One row per version number of the file, however many instances that version
                /// changed.
                /// </summary>
                public List<ConfigurationFileVersions_Combined> ConfigurationFileVersions_Combined { get; set; }
                /// <summary>
                /// One row per instance per version, showing which instances a version number
                /// touched.
                /// </summary>
                public List<ConfigurationFileVersions_ModifiedInstances> ConfigurationFileVersions_ModifiedInstances { get; set; }
            }
            /// <summary>
            /// Result of the multi-file read: the same lists as the single-file result plus
            /// deployments, each list possibly covering several files.
            /// </summary>
            public sealed class ConfigurationFiles_GetConfigurationFiles
            {
                public List<ConfigurationFiles_Extended> ConfigurationFiles_Extended { get; set; }
                public List<ConfigurationFileInstances_Extended> ConfigurationFileInstances_Extended { get; set; }
                public List<ConfigurationFileVersions_Combined> ConfigurationFileVersions_Combined { get; set; }
                public List<ConfigurationFileVersions_ModifiedInstances> ConfigurationFileVersions_ModifiedInstances { get; set; }
                /// <summary>
                /// Empty unless deployments were asked for; the query sets no row limit.
                /// </summary>
                public List<ConfigurationFileDeployments_Extended> ConfigurationFileDeployments_Extended { get; set; }
            }
        }

        public static Outputs.ConfigurationFiles_GetConfigurationFile ConfigurationFiles_GetConfigurationFile(int? ConfigurationFile_Id, YNIndicator? IncludeVersions_Indicator = null) => Context.Default.ConfigurationFiles_GetConfigurationFile(ConfigurationFile_Id, IncludeVersions_Indicator);
        public static Outputs.ConfigurationFiles_GetConfigurationFiles ConfigurationFiles_GetConfigurationFiles(int? Application_Id, YNIndicator? IncludeDeleted_Indicator = null, YNIndicator? IncludeDeployments_Indicator = null, YNIndicator? IncludeVersions_Indicator = null) => Context.Default.ConfigurationFiles_GetConfigurationFiles(Application_Id, IncludeDeleted_Indicator, IncludeDeployments_Indicator, IncludeVersions_Indicator);
        public static int? ConfigurationFiles_CreateConfigurationFile(int? ApplicationId, int? DeployableId, string FilePath, string Name, string Description) => Context.Default.ConfigurationFiles_CreateConfigurationFile(ApplicationId, DeployableId, FilePath, Name, Description);
        public static void ConfigurationFiles_UpdateConfigurationFile(int? ConfigurationFile_Id, YNIndicator Active_Indicator, string ConfigurationFile_Name, string FilePath_Text, string Description_Text, int? Deployable_Id) => Context.Default.ConfigurationFiles_UpdateConfigurationFile(ConfigurationFile_Id, Active_Indicator, ConfigurationFile_Name, FilePath_Text, Description_Text, Deployable_Id);
        public static Task ConfigurationFiles_UpdateConfigurationFileAsync(int? ConfigurationFile_Id, YNIndicator Active_Indicator, string ConfigurationFile_Name, string FilePath_Text, string Description_Text, int? Deployable_Id) => Context.Default.ConfigurationFiles_UpdateConfigurationFileAsync(ConfigurationFile_Id, Active_Indicator, ConfigurationFile_Name, FilePath_Text, Description_Text, Deployable_Id);
        public static Task ConfigurationFiles_CreateConfigurationFileInstanceAsync(int? ConfigurationFile_Id, string Instance_Name, int? Environment_Id, YNIndicator Template_Indicator, string Template_Instance_Name, string TransformType_Code, string EditorType_Code) => Context.Default.ConfigurationFiles_CreateConfigurationFileInstanceAsync(ConfigurationFile_Id, Instance_Name, Environment_Id, Template_Indicator, Template_Instance_Name, TransformType_Code, EditorType_Code);
        /// <summary>
        /// Bool overload: casts the flag to YNIndicator and calls the same Context method as the
        /// overload above.
        /// </summary>
        public static Task ConfigurationFiles_CreateConfigurationFileInstanceAsync(int? ConfigurationFile_Id, string Instance_Name, int? Environment_Id, bool Template_Indicator, string Template_Instance_Name, string TransformType_Code, string EditorType_Code) => Context.Default.ConfigurationFiles_CreateConfigurationFileInstanceAsync(ConfigurationFile_Id, Instance_Name, Environment_Id, (YNIndicator)Template_Indicator, Template_Instance_Name, TransformType_Code, EditorType_Code);
        /// <summary>
        /// Bool overload of the instance update; it converts activeIndicator and forwards like the
        /// YNIndicator overload below.
        /// </summary>
        public static void ConfigurationFiles_UpdateConfigurationFileInstance(int? configurationFileId_Id, string instanceName, int? environmentId, bool activeIndicator, string templateInstanceName, string transformTypeCode, string editorTypeCode) => Context.Default.ConfigurationFiles_UpdateConfigurationFileInstance(configurationFileId_Id, instanceName, environmentId, (YNIndicator)activeIndicator, templateInstanceName, transformTypeCode, editorTypeCode);
        public static void ConfigurationFiles_UpdateConfigurationFileInstance(int? configurationFileId_Id, string instanceName, int? environmentId, YNIndicator activeIndicator, string templateInstanceName, string transformTypeCode, string editorTypeCode) => Context.Default.ConfigurationFiles_UpdateConfigurationFileInstance(configurationFileId_Id, instanceName, environmentId, activeIndicator, templateInstanceName, transformTypeCode, editorTypeCode);
        /// <summary>
        /// Runs the synchronous update on a thread-pool thread through Task.Run rather than making
        /// an async database call.
        /// </summary>
        public static Task ConfigurationFiles_UpdateConfigurationFileInstanceAsync(int? configurationFileId_Id, string instanceName, int? environmentId, YNIndicator activeIndicator, string templateInstanceName, string transformTypeCode, string editorTypeCode) => Task.Run(() => Context.Default.ConfigurationFiles_UpdateConfigurationFileInstance(configurationFileId_Id, instanceName, environmentId, activeIndicator, templateInstanceName, transformTypeCode, editorTypeCode));
        public static void ConfigurationFiles_CreateConfigurationFileVersions(int? configurationFileId_Id, string configFilesXml, string byAppNotesText) => Context.Default.ConfigurationFiles_CreateConfigurationFileVersions(configurationFileId_Id, configFilesXml, byAppNotesText);
        /// <summary>
        /// Instance_Name is matched case-insensitively, and the list holds at most one row.
        /// Example: with versions 1, 3 and 6, a Version_Number of 5 gives version 3, and null gives
        /// 6. The inner join to ConfigurationFileInstances returns nothing for versions whose
        /// instance row is gone.
        /// </summary>
        public static List<ConfigurationFileVersions_Extended> ConfigurationFiles_GetConfigurationFileVersion(int? ConfigurationFile_Id, string Instance_Name, int? Version_Number) => Context.Default.ConfigurationFiles_GetConfigurationFileVersion(ConfigurationFile_Id, Instance_Name, Version_Number);
        /// <summary>
        /// Task.Run around the synchronous lookup, as with the instance update.
        /// </summary>
        public static Task<List<ConfigurationFileVersions_Extended>> ConfigurationFiles_GetConfigurationFileVersionAsync(int? ConfigurationFile_Id, string Instance_Name, int? Version_Number) => Task.Run(() => Context.Default.ConfigurationFiles_GetConfigurationFileVersion(ConfigurationFile_Id, Instance_Name, Version_Number));
        /// <summary>
        /// A null count becomes LIMIT NULL, which PostgreSQL treats as no limit. Null application,
        /// file or server ids drop that filter.
        /// </summary>
        public static List<ConfigurationFileDeployments_Extended> ConfigurationFiles_GetConfigurationFileDeployments(int? applicationId, int? configurationFileId = null, int? serverId = null, int? count = null) => Context.Default.ConfigurationFiles_GetConfigurationFileDeployments(applicationId, configurationFileId, serverId, count);
        /// <summary>
        /// topRows becomes the count limit of the synchronous query.
        /// </summary>
        public static Task<List<ConfigurationFileDeployments_Extended>> ConfigurationFiles_GetConfigurationFileDeploymentsAsync(int? applicationId, int? configurationFileId = null, int? serverId = null, int? topRows = null) => Task.Run(() => Context.Default.ConfigurationFiles_GetConfigurationFileDeployments(applicationId, configurationFileId, serverId, topRows));
        public static void ConfigurationFiles_PurgeConfigurationFile(int? ConfigurationFile_Id) => Context.Default.ConfigurationFiles_PurgeConfigurationFile(ConfigurationFile_Id);
        /// <summary>
        /// Deployment records are deleted only when PurgeVersions_Indicator is true, because the
        /// flag is part of that DELETE's WHERE. The instance row is always deleted. Instance_Name
        /// is matched exactly here.
        /// </summary>
        public static void ConfigurationFiles_PurgeConfigurationFileInstance(int? ConfigurationFile_Id, string Instance_Name, bool PurgeVersions_Indicator) => Context.Default.ConfigurationFiles_PurgeConfigurationFileInstance(ConfigurationFile_Id, Instance_Name, PurgeVersions_Indicator);
        /// <summary>
        /// The row is built by INSERT ... SELECT from the instance, so Environment_Id is copied
        /// from it. When no instance matches the file id and name, nothing is inserted and
        /// RETURNING yields no id. DeployedBy_User_Name is the current user, or null.
        /// </summary>
        public static int ConfigurationFiles_CreateDeployment(int ConfigurationFile_Id, string Instance_Name, int Version_Number, int? Server_Id, string DeployedTo_Path, int? Execution_Id) => Context.Default.ConfigurationFiles_CreateDeployment(ConfigurationFile_Id, Instance_Name, Version_Number, Server_Id, DeployedTo_Path, Execution_Id);

        partial class Context
        {
            /// <summary>
            /// Per-file row with two derived columns. One is the newest deployment, by latest
            /// DeployedOn_Date with ties going to the higher deployment id, plus its server name.
            /// The other is the highest version number of any instance. LEFT JOIN LATERAL ... ON
            /// TRUE keeps files with no deployment, leaving those columns null. The version column
            /// is null when no version exists.
            /// </summary>
            private const string ConfigFileSelect =
                "SELECT f.ConfigurationFile_Id, f.Application_Id, a.Application_Name, f.Deployable_Id, d.Deployable_Name, f.ConfigurationFile_Name, f.FilePath_Text, f.Description_Text, f.Active_Indicator," +
                " ld.DeployedOn_Date AS LatestDeployment_DeployedOn_Date, ld.Server_Name AS LatestDeployment_Server_Name, (SELECT MAX(v.Version_Number) FROM ConfigurationFileVersions v WHERE v.ConfigurationFile_Id = f.ConfigurationFile_Id) AS LatestVersion_Version_Number" +
                " FROM ConfigurationFiles f JOIN Applications a ON a.Application_Id = f.Application_Id LEFT JOIN Deployables d ON d.Deployable_Id = f.Deployable_Id" +
                " LEFT JOIN LATERAL (SELECT x.DeployedOn_Date, s.Server_Name FROM ConfigurationFileDeployments x LEFT JOIN Servers s ON s.Server_Id = x.Server_Id WHERE x.ConfigurationFile_Id = f.ConfigurationFile_Id ORDER BY x.DeployedOn_Date DESC, x.ConfigurationFileDeployment_Id DESC LIMIT 1) ld ON TRUE";
            /// <summary>
            /// Per-instance row with that instance's newest version and its bytes, picked by
            /// highest Version_Number. Instances with no version still appear, with nulls. The join
            /// to ConfigurationFiles f supplies Application_Id and lets the shared file filter
            /// apply.
            /// </summary>
            private const string ConfigFileInstanceSelect =
                "SELECT i.ConfigurationFile_Id, f.Application_Id, i.Instance_Name, i.Environment_Id, e.Environment_Name, i.Active_Indicator, i.Template_Indicator, i.Template_Instance_Name, i.TransformType_Code, i.EditorType_Code, i.Display_Sequence," +
                " lv.Version_Number AS LatestVersion_Version_Number, lv.File_Bytes AS LatestVersion_File_Bytes" +
                " FROM ConfigurationFileInstances i JOIN ConfigurationFiles f ON f.ConfigurationFile_Id = i.ConfigurationFile_Id LEFT JOIN Environments e ON e.Environment_Id = i.Environment_Id" +
                " LEFT JOIN LATERAL (SELECT v.Version_Number, v.File_Bytes FROM ConfigurationFileVersions v WHERE v.ConfigurationFile_Id = i.ConfigurationFile_Id AND v.Instance_Name = i.Instance_Name ORDER BY v.Version_Number DESC LIMIT 1) lv ON TRUE";
            /// <summary>
            /// Callers add GROUP BY ConfigurationFile_Id, Version_Number; the MIN aggregates then
            /// fold the per-instance rows of one version into one row. Example: version 3 saved for
            /// instances Dev and Prod is two rows and comes back as one. If those rows differ, MIN
            /// takes the earliest date and the alphabetically first user and notes.
            /// </summary>
            private const string ConfigFileCombinedSelect =
                "SELECT v.ConfigurationFile_Id, v.Version_Number, MIN(v.CreatedOn_Date) AS Version_CreatedOn_Date, MIN(v.CreatedBy_User_Name) AS Version_CreatedBy_User_Name, MIN(v.VersionNotes_Text) AS VersionNotes_Text" +
                " FROM ConfigurationFileVersions v JOIN ConfigurationFiles f ON f.ConfigurationFile_Id = v.ConfigurationFile_Id";
            /// <summary>
            /// One row per saved instance version. The join to ConfigurationFiles f is there so the
            /// shared file filter can refer to f.
            /// </summary>
            private const string ConfigFileModifiedSelect =
                "SELECT v.ConfigurationFile_Id, v.Version_Number, v.Instance_Name FROM ConfigurationFileVersions v JOIN ConfigurationFiles f ON f.ConfigurationFile_Id = v.ConfigurationFile_Id";
            /// <summary>
            /// Release and build are reached through the recorded execution. Deployments without an
            /// execution, server or environment keep their row, with those columns null.
            /// </summary>
            private const string ConfigFileDeploymentSelect =
                "SELECT x.ConfigurationFileDeployment_Id, x.ConfigurationFile_Id, f.ConfigurationFile_Name, f.FilePath_Text, f.Application_Id, x.Instance_Name, x.Version_Number, x.Server_Id, s.Server_Name," +
                " x.Environment_Id, e.Environment_Name, x.DeployedTo_Path, x.DeployedOn_Date, x.DeployedBy_User_Name, x.Execution_Id, ex.Release_Id, r.Release_Number, r.Release_Name, b.Build_Number" +
                " FROM ConfigurationFileDeployments x JOIN ConfigurationFiles f ON f.ConfigurationFile_Id = x.ConfigurationFile_Id LEFT JOIN Servers s ON s.Server_Id = x.Server_Id" +
                " LEFT JOIN Environments e ON e.Environment_Id = x.Environment_Id LEFT JOIN Executions ex ON ex.Execution_Id = x.Execution_Id" +
                " LEFT JOIN Releases r ON r.Release_Id = ex.Release_Id LEFT JOIN Builds b ON b.Build_Id = ex.Build_Id";

            /// <summary>
            /// The file, its instances and, when <paramref name="IncludeVersions_Indicator"/> is yes, its versions
            /// (one row a version number, and the instances each version changed).
            /// </summary>
            public Outputs.ConfigurationFiles_GetConfigurationFile ConfigurationFiles_GetConfigurationFile(int? ConfigurationFile_Id, YNIndicator? IncludeVersions_Indicator = null)
            {
                // A null indicator counts as no. The flag decides only the modified-instance list;
                // the file, instance and per-version queries always run.
                bool versions = IncludeVersions_Indicator.HasValue && (bool)IncludeVersions_Indicator.Value;
                var args = new { ConfigurationFile_Id, versions };
                // Instances sort templates first (true before false under DESC), then by
                // Display_Sequence with unset ones last, then by name. Versions come newest first.
                return new Outputs.ConfigurationFiles_GetConfigurationFile
                {
                    ConfigurationFiles_Extended = this.Query<ConfigurationFiles_Extended>(ConfigFileSelect + " WHERE f.ConfigurationFile_Id = @ConfigurationFile_Id", args),
                    ConfigurationFileInstances_Extended = this.Query<ConfigurationFileInstances_Extended>(ConfigFileInstanceSelect + " WHERE i.ConfigurationFile_Id = @ConfigurationFile_Id ORDER BY i.Template_Indicator DESC, i.Display_Sequence NULLS LAST, i.Instance_Name", args),
                    ConfigurationFileVersions_Combined = this.Query<ConfigurationFileVersions_Combined>(ConfigFileCombinedSelect + " WHERE v.ConfigurationFile_Id = @ConfigurationFile_Id GROUP BY v.ConfigurationFile_Id, v.Version_Number ORDER BY v.Version_Number DESC", args),
                    ConfigurationFileVersions_ModifiedInstances = versions
                        ? this.Query<ConfigurationFileVersions_ModifiedInstances>(ConfigFileModifiedSelect + " WHERE v.ConfigurationFile_Id = @ConfigurationFile_Id ORDER BY v.Version_Number DESC, v.Instance_Name", args)
                        : new List<ConfigurationFileVersions_ModifiedInstances>()
                };
            }

            /// <summary>
            /// The application's files (active only unless deleted ones are asked for), with their instances and,
            /// as asked, their versions and deployments.
            /// </summary>
            public Outputs.ConfigurationFiles_GetConfigurationFiles ConfigurationFiles_GetConfigurationFiles(int? Application_Id, YNIndicator? IncludeDeleted_Indicator = null, YNIndicator? IncludeDeployments_Indicator = null, YNIndicator? IncludeVersions_Indicator = null)
            {
                // A null IncludeDeleted_Indicator counts as no, which keeps only active files.
                bool deleted = IncludeDeleted_Indicator.HasValue && (bool)IncludeDeleted_Indicator.Value;
                var args = new { Application_Id, deleted };
                // Shared WHERE text reused by every query below; it works because each one aliases
                // ConfigurationFiles as f. A null Application_Id means all applications, and
                // inactive files pass only when deleted ones are asked for. Example:
                // Application_Id 7 with no deleted flag returns the active files of application 7,
                // plus the instances, versions and deployments of just those files. Only the
                // file's Active_Indicator is checked, so inactive instances of an active file are
                // still returned.
                const string fileFilter = " (@Application_Id::int IS NULL OR f.Application_Id = @Application_Id) AND (f.Active_Indicator OR @deleted)";
                // Files sort by name, falling back to path when the name is null. Instances sort
                // by file id, then name; versions by file, then newest first; deployments newest
                // first. Lists not asked for are empty rather than null.
                return new Outputs.ConfigurationFiles_GetConfigurationFiles
                {
                    ConfigurationFiles_Extended = this.Query<ConfigurationFiles_Extended>(ConfigFileSelect + " WHERE" + fileFilter + " ORDER BY COALESCE(f.ConfigurationFile_Name, f.FilePath_Text)", args),
                    ConfigurationFileInstances_Extended = this.Query<ConfigurationFileInstances_Extended>(ConfigFileInstanceSelect + " WHERE" + fileFilter + " ORDER BY i.ConfigurationFile_Id, i.Instance_Name", args),
                    ConfigurationFileVersions_Combined = IncludeVersions_Indicator.HasValue && (bool)IncludeVersions_Indicator.Value
                        ? this.Query<ConfigurationFileVersions_Combined>(ConfigFileCombinedSelect + " WHERE" + fileFilter + " GROUP BY v.ConfigurationFile_Id, v.Version_Number ORDER BY v.ConfigurationFile_Id, v.Version_Number DESC", args)
                        : new List<ConfigurationFileVersions_Combined>(),
                    ConfigurationFileVersions_ModifiedInstances = IncludeVersions_Indicator.HasValue && (bool)IncludeVersions_Indicator.Value
                        ? this.Query<ConfigurationFileVersions_ModifiedInstances>(ConfigFileModifiedSelect + " WHERE" + fileFilter + " ORDER BY v.ConfigurationFile_Id, v.Version_Number DESC, v.Instance_Name", args)
                        : new List<ConfigurationFileVersions_ModifiedInstances>(),
                    ConfigurationFileDeployments_Extended = IncludeDeployments_Indicator.HasValue && (bool)IncludeDeployments_Indicator.Value
                        ? this.Query<ConfigurationFileDeployments_Extended>(ConfigFileDeploymentSelect + " WHERE" + fileFilter + " ORDER BY x.DeployedOn_Date DESC", args)
                        : new List<ConfigurationFileDeployments_Extended>()
                };
            }

            /// <summary>
            /// Returns the new id from RETURNING; the insert does not set Active_Indicator.
            /// </summary>
            public int? ConfigurationFiles_CreateConfigurationFile(int? ApplicationId, int? DeployableId, string FilePath, string Name, string Description) => this.Scalar<int?>(
                "INSERT INTO ConfigurationFiles (Application_Id, Deployable_Id, FilePath_Text, ConfigurationFile_Name, Description_Text) VALUES (@ApplicationId, @DeployableId, @FilePath, @Name, @Description) RETURNING ConfigurationFile_Id",
                new { ApplicationId, DeployableId, FilePath, Name, Description });

            /// <summary>
            /// Overwrites every listed column, so a null name, description or Deployable_Id clears
            /// that value. The YNIndicator is converted to bool for the boolean column.
            /// </summary>
            public void ConfigurationFiles_UpdateConfigurationFile(int? ConfigurationFile_Id, YNIndicator Active_Indicator, string ConfigurationFile_Name, string FilePath_Text, string Description_Text, int? Deployable_Id) => this.Execute(UpdateConfigFileSql, new { ConfigurationFile_Id, Active = (bool)Active_Indicator, ConfigurationFile_Name, FilePath_Text, Description_Text, Deployable_Id });
            public Task ConfigurationFiles_UpdateConfigurationFileAsync(int? ConfigurationFile_Id, YNIndicator Active_Indicator, string ConfigurationFile_Name, string FilePath_Text, string Description_Text, int? Deployable_Id) => this.ExecuteAsync(UpdateConfigFileSql, new { ConfigurationFile_Id, Active = (bool)Active_Indicator, ConfigurationFile_Name, FilePath_Text, Description_Text, Deployable_Id });
            private const string UpdateConfigFileSql = "UPDATE ConfigurationFiles SET Active_Indicator = @Active, ConfigurationFile_Name = @ConfigurationFile_Name, FilePath_Text = @FilePath_Text, Description_Text = @Description_Text, Deployable_Id = @Deployable_Id WHERE ConfigurationFile_Id = @ConfigurationFile_Id";

            /// <summary>
            /// Display_Sequence is one past the file's current highest, computed inside the INSERT,
            /// so the first instance gets 1. Example: instances at 1 and 2 give the new one 3.
            /// Active_Indicator is not set here.
            /// </summary>
            public Task ConfigurationFiles_CreateConfigurationFileInstanceAsync(int? ConfigurationFile_Id, string Instance_Name, int? Environment_Id, YNIndicator Template_Indicator, string Template_Instance_Name, string TransformType_Code, string EditorType_Code) => this.ExecuteAsync(
                "INSERT INTO ConfigurationFileInstances (ConfigurationFile_Id, Instance_Name, Environment_Id, Template_Indicator, Template_Instance_Name, TransformType_Code, EditorType_Code, Display_Sequence)" +
                " VALUES (@ConfigurationFile_Id, @Instance_Name, @Environment_Id, @Template, @Template_Instance_Name, @TransformType_Code, @EditorType_Code, (SELECT COALESCE(MAX(Display_Sequence), 0) + 1 FROM ConfigurationFileInstances WHERE ConfigurationFile_Id = @ConfigurationFile_Id))",
                new { ConfigurationFile_Id, Instance_Name, Environment_Id, Template = (bool)Template_Indicator, Template_Instance_Name, TransformType_Code, EditorType_Code });

            /// <summary>
            /// Matches the instance by file id and exact Instance_Name. The name and
            /// Template_Indicator are never changed by this update; every other listed column is
            /// overwritten, nulls included.
            /// </summary>
            public void ConfigurationFiles_UpdateConfigurationFileInstance(int? configurationFileId_Id, string instanceName, int? environmentId, YNIndicator activeIndicator, string templateInstanceName, string transformTypeCode, string editorTypeCode) => this.Execute(
                "UPDATE ConfigurationFileInstances SET Environment_Id = @environmentId, Active_Indicator = @active, Template_Instance_Name = @templateInstanceName, TransformType_Code = @transformTypeCode, EditorType_Code = @editorTypeCode" +
                " WHERE ConfigurationFile_Id = @configurationFileId_Id AND Instance_Name = @instanceName",
                new { configurationFileId_Id, instanceName, environmentId, active = (bool)activeIndicator, templateInstanceName, transformTypeCode, editorTypeCode });

            /// <summary>
            /// Saves the instances of <paramref name="configFilesXml"/> (&lt;ConfigFiles&gt;&lt;Version Instance_Name=".." VersionNotes_Text=".." File_Bytes="base64"/&gt;...)
            /// as the file's next version, and sets that version on the releases named in <paramref name="byAppNotesText"/> (release numbers, comma-separated).
            /// </summary>
            public void ConfigurationFiles_CreateConfigurationFileVersions(int? configurationFileId_Id, string configFilesXml, string byAppNotesText)
            {
                // Only direct Version children of the root are read, and a missing attribute gives
                // null for name or notes. Parse throws on malformed XML before anything is
                // written.
                var versions = XDocument.Parse(configFilesXml).Root.Elements("Version").ToList();
                // With no Version elements nothing is written: no version number is used and no
                // release link changes. Otherwise every element becomes a row of one new version.
                if (versions.Count == 0)
                    return;

                // Example: " 2.0, ,2.1 " becomes ["2.0", "2.1"], while null or blank text gives an
                // empty array that matches no release. Below, n is the file's highest version plus
                // one (1 for the first), shared by every row. unnest pairs names, bytes and notes
                // by position, which holds because all three arrays come from the same list in
                // order. A missing File_Bytes decodes to empty contents. Example: with highest
                // version 4, instances Dev and Prod and text "2.0", both rows get version 5 and
                // release 2.0's link becomes 5.
                var releaseNumbers = (byAppNotesText ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(r => r.Trim()).Where(r => r.Length > 0).ToArray();
                // One statement, so the versions and the releases' versions are saved together.
                this.Execute(
                    "WITH n AS (SELECT COALESCE(MAX(Version_Number), 0) + 1 AS Version_Number FROM ConfigurationFileVersions WHERE ConfigurationFile_Id = @configurationFileId_Id)," +
                    " ins AS (INSERT INTO ConfigurationFileVersions (ConfigurationFile_Id, Instance_Name, Version_Number, File_Bytes, VersionNotes_Text, CreatedBy_User_Name)" +
                    "  SELECT @configurationFileId_Id, x.name, n.Version_Number, decode(x.bytes, 'base64'), x.notes, @user FROM n, unnest(@names, @bytes, @notes) AS x(name, bytes, notes) RETURNING 1)" +
                    " INSERT INTO ReleaseConfigurationFiles (Release_Id, ConfigurationFile_Id, Version_Number)" +
                    " SELECT r.Release_Id, f.ConfigurationFile_Id, n.Version_Number FROM n, Releases r JOIN ConfigurationFiles f ON f.Application_Id = r.Application_Id" +
                    " WHERE f.ConfigurationFile_Id = @configurationFileId_Id AND r.Release_Number = ANY(@releaseNumbers) AND (SELECT COUNT(*) FROM ins) > 0" +
                    " ON CONFLICT (Release_Id, ConfigurationFile_Id) DO UPDATE SET Version_Number = EXCLUDED.Version_Number",
                    new
                    {
                        configurationFileId_Id,
                        user = CurrentConfigUserName,
                        names = versions.Select(v => (string)v.Attribute("Instance_Name")).ToArray(),
                        bytes = versions.Select(v => (string)v.Attribute("File_Bytes") ?? string.Empty).ToArray(),
                        notes = versions.Select(v => (string)v.Attribute("VersionNotes_Text")).ToArray(),
                        releaseNumbers
                    });
            }

            /// <summary>
            /// The instance's latest version at or below <paramref name="Version_Number"/> (the latest when null), with the file's application.
            /// </summary>
            public List<ConfigurationFileVersions_Extended> ConfigurationFiles_GetConfigurationFileVersion(int? ConfigurationFile_Id, string Instance_Name, int? Version_Number) => this.Query<ConfigurationFileVersions_Extended>(
                "SELECT v.ConfigurationFile_Id, f.Application_Id, a.ApplicationGroup_Id, f.Deployable_Id, f.FilePath_Text, v.Instance_Name, i.Environment_Id, e.Environment_Name, v.Version_Number, v.File_Bytes, v.VersionNotes_Text," +
                " v.CreatedOn_Date AS Version_CreatedOn_Date, v.CreatedBy_User_Name AS Version_CreatedBy_User_Name, i.Template_Indicator, i.Template_Instance_Name, i.TransformType_Code" +
                " FROM ConfigurationFileVersions v JOIN ConfigurationFiles f ON f.ConfigurationFile_Id = v.ConfigurationFile_Id JOIN Applications a ON a.Application_Id = f.Application_Id" +
                " JOIN ConfigurationFileInstances i ON i.ConfigurationFile_Id = v.ConfigurationFile_Id AND i.Instance_Name = v.Instance_Name LEFT JOIN Environments e ON e.Environment_Id = i.Environment_Id" +
                " WHERE v.ConfigurationFile_Id = @ConfigurationFile_Id AND lower(v.Instance_Name) = lower(@Instance_Name) AND (@Version_Number::int IS NULL OR v.Version_Number <= @Version_Number)" +
                " ORDER BY v.Version_Number DESC LIMIT 1",
                new { ConfigurationFile_Id, Instance_Name, Version_Number });

            /// <summary>The newest deployments first; <paramref name="count"/> of them when given.</summary>
            public List<ConfigurationFileDeployments_Extended> ConfigurationFiles_GetConfigurationFileDeployments(int? applicationId, int? configurationFileId = null, int? serverId = null, int? count = null) => this.Query<ConfigurationFileDeployments_Extended>(
                ConfigFileDeploymentSelect +
                " WHERE (@applicationId::int IS NULL OR f.Application_Id = @applicationId) AND (@configurationFileId::int IS NULL OR x.ConfigurationFile_Id = @configurationFileId) AND (@serverId::int IS NULL OR x.Server_Id = @serverId)" +
                " ORDER BY x.DeployedOn_Date DESC, x.ConfigurationFileDeployment_Id DESC LIMIT @count",
                new { applicationId, configurationFileId, serverId, count });

            /// <summary>
            /// Removes the file's release links before the file itself, in one batch. The SQL
            /// deletes only from these two tables.
            /// </summary>
            public void ConfigurationFiles_PurgeConfigurationFile(int? ConfigurationFile_Id) => this.Execute(
                "DELETE FROM ReleaseConfigurationFiles WHERE ConfigurationFile_Id = @ConfigurationFile_Id; DELETE FROM ConfigurationFiles WHERE ConfigurationFile_Id = @ConfigurationFile_Id",
                new { ConfigurationFile_Id });

            /// <summary>Deletes the instance, its versions and its deployment records.</summary>
            public void ConfigurationFiles_PurgeConfigurationFileInstance(int? ConfigurationFile_Id, string Instance_Name, bool PurgeVersions_Indicator) => this.Execute(
                "DELETE FROM ConfigurationFileDeployments WHERE ConfigurationFile_Id = @ConfigurationFile_Id AND Instance_Name = @Instance_Name AND @PurgeVersions_Indicator;" +
                " DELETE FROM ConfigurationFileInstances WHERE ConfigurationFile_Id = @ConfigurationFile_Id AND Instance_Name = @Instance_Name",
                new { ConfigurationFile_Id, Instance_Name, PurgeVersions_Indicator });

            /// <summary>Records a deployment of an instance's version to a server (its environment: the instance's).</summary>
            public int ConfigurationFiles_CreateDeployment(int ConfigurationFile_Id, string Instance_Name, int Version_Number, int? Server_Id, string DeployedTo_Path, int? Execution_Id) => this.Scalar<int>(
                "INSERT INTO ConfigurationFileDeployments (ConfigurationFile_Id, Instance_Name, Version_Number, Server_Id, Environment_Id, DeployedTo_Path, DeployedBy_User_Name, Execution_Id)" +
                " SELECT @ConfigurationFile_Id, @Instance_Name, @Version_Number, @Server_Id, i.Environment_Id, @DeployedTo_Path, @user, @Execution_Id FROM ConfigurationFileInstances i" +
                " WHERE i.ConfigurationFile_Id = @ConfigurationFile_Id AND i.Instance_Name = @Instance_Name RETURNING ConfigurationFileDeployment_Id",
                new { ConfigurationFile_Id, Instance_Name, Version_Number, Server_Id, DeployedTo_Path, user = CurrentConfigUserName, Execution_Id });

            /// <summary>The signed-in user's name, or null for none.</summary>
            private static string CurrentConfigUserName
            {
                // Computed on each read, so every statement records whoever is current at that
                // moment.
                get
                {
                    var user = Privobex.Security.UserContext.Current;
                    // Anonymous users and a missing UserInfo also give null, so
                    // CreatedBy_User_Name and DeployedBy_User_Name are stored as NULL.
                    return user == null || user.IsAnonymous ? null : user.UserInfo?.Name;
                }
            }

        }
    }
}
