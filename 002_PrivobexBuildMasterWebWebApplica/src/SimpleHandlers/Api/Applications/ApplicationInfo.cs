/*
 * Builds the JSON shape the applications API uses for one application from an extended application
 * row. The constructor copies the row's columns directly, then reads the row's persisted
 * configuration XML and copies its settings. If that XML cannot be deserialized, a default
 * configuration supplies those settings instead. Every property is nullable or a reference type,
 * so any value left unset can be left out of the JSON.
 */
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Serialization;
using Newtonsoft.Json;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api.Applications
{
    /// <summary>
    /// Properties whose value is null are left out when the object is serialized, so clients see
    /// only the keys that carry a value.
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    internal class ApplicationInfo
    {
        /// <summary>
        /// Leaves every property null, so serializing an instance made this way writes an empty
        /// JSON object.
        /// </summary>
        public ApplicationInfo() { }

        public ApplicationInfo(Applications_Extended a)
        {
            this.Id = a.Application_Id;
            this.Name = a.Application_Name;
            this.Description = a.Application_Description;
            this.GroupName = a.ApplicationGroup_Name;
            this.Active = (bool)a.Active_Indicator;
            this.BuildNumberScheme = a.BuildNumber_Scheme_Name;
            this.Raft = a.Raft_Name;

            // When deserialization fails, a new default configuration is used, so the settings
            // below take default values instead of the constructor throwing.
            if (!Persistence.TryDeserializeFromPersistedObjectXml(a.ApplicationConfiguration_Xml, out ApplicationConfiguration config, true))
                config = new ApplicationConfiguration();

            this.SetupTemplate = config.QuickSettingsTemplateName;
            // Only the string form of the release usage is exposed, not the value itself.
            this.ReleaseUsage = config.ReleaseUsage.ToString();
            this.DefaultReleaseTemplate = config.DefaultReleaseTemplateName;
            this.AllowIssues = config.AllowBuildMasterIssues;
            this.DisplayIssues = config.DisplayIssues;
            this.DisplayPipelines = config.DisplayPipelines;
            this.DisplayScripts = config.DisplayScripts;
            this.DisplayConfiguration = config.DisplayConfigurationFiles;
            this.DisplayDatabase = config.DisplayDatabases;
            this.BuildPageDescription = config.BuildPagesText;
            // A null storage mode stays null here, so the artifactUsage key is omitted from the
            // output.
            this.ArtifactUsage = config.ArtifactStorageMode?.ToString();
            this.ArtifactAssetDirectory = config.ArtifactStorageResourceName;
        }

        [JsonProperty("id")]
        public int? Id { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("description")]
        public string Description { get; set; }
        [JsonProperty("groupName")]
        public string GroupName { get; set; }
        [JsonProperty("active")]
        public bool? Active { get; set; }
        [JsonProperty("setupTemplate")]
        public string SetupTemplate { get; set; }
        [JsonProperty("buildNumberScheme")]
        public string BuildNumberScheme { get; set; }
        [JsonProperty("releaseUsage")]
        public string ReleaseUsage { get; set; }
        [JsonProperty("defaultReleaseTemplate")]
        public string DefaultReleaseTemplate { get; set; }
        [JsonProperty("allowIssues")]
        public bool? AllowIssues { get; set; }
        [JsonProperty("displayIssues")]
        public bool? DisplayIssues { get; set; }
        [JsonProperty("displayPipelines")]
        public bool? DisplayPipelines { get; set; }
        [JsonProperty("displayScripts")]
        public bool? DisplayScripts { get; set; }
        [JsonProperty("displayConfiguration")]
        public bool? DisplayConfiguration { get; set; }
        [JsonProperty("displayDatabase")]
        public bool? DisplayDatabase { get; set; }
        [JsonProperty("buildPageDescription")]
        public string BuildPageDescription { get; set; }
        [JsonProperty("artifactUsage")]
        public string ArtifactUsage { get; set; }
        [JsonProperty("artifactAssetDirectory")]
        public string ArtifactAssetDirectory { get; set; }
        /// <summary>
        /// Filled from the row's raft name, not from the configuration XML.
        /// </summary>
        [JsonProperty("raft")]
        public string Raft { get; set; }
    }
}
