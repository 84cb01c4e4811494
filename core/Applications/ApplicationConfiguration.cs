using Privobex.BuildMaster.Data.Tables;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Applications
{
    /// <summary>
    /// An application's settings, stored as persisted object XML in its ApplicationConfiguration_Xml
    /// column. A new configuration shows every tab and allows internal issues.
    /// </summary>
    public sealed class ApplicationConfiguration
    {
        public bool AllowBuildMasterIssues { get; set; } = true;
        public bool DisplayIssues { get; set; } = true;
        public bool DisplayPipelines { get; set; } = true;
        public bool DisplayScripts { get; set; } = true;
        public bool DisplayConfigurationFiles { get; set; } = true;
        public bool DisplayDatabases { get; set; } = true;

        public string QuickSettingsTemplateName { get; set; }
        public string DefaultReleaseTemplateName { get; set; }
        public ReleaseUsageSettings ReleaseUsage { get; set; } = ReleaseUsageSettings.Optional;

        public ArtifactStorageMode? ArtifactStorageMode { get; set; }
        public string ArtifactStorageResourceName { get; set; }

        /// <summary>Markdown shown at the top of the application's pages of each kind.</summary>
        public string BuildPagesText { get; set; }
        public string ReleasePagesText { get; set; }
        public string DeployPagesText { get; set; }
        public string ScriptsPagesText { get; set; }
        public string ConfigurationPagesText { get; set; }
        public string DatabasePagesText { get; set; }

        /// <summary>The application template package the application was made from, if any.</summary>
        public string ImportedPackageName { get; set; }
        public string ImportedPackageVersion { get; set; }
        public string[] ImportedPackageTags { get; set; }

        /// <summary>The stored configuration of the application; null if it has none or it can't be read.</summary>
        public static ApplicationConfiguration TryCreate(Applications_Extended application)
        {
            if (application == null)
                return null;
            return Persistence.TryDeserializeFromPersistedObjectXml(application.ApplicationConfiguration_Xml, out ApplicationConfiguration config) ? config : null;
        }
        public static ApplicationConfiguration TryCreate(ApplicationId applicationId) => TryCreate(ApplicationCache.GetApplication(applicationId));
    }
}
