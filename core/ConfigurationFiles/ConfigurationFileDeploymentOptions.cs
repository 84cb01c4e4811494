namespace Privobex.BuildMaster.ConfigurationFiles
{
    /// <summary>Which configuration file instance and version a <see cref="ConfigurationFileDeployer"/> writes (the latest version when none).</summary>
    public sealed class ConfigurationFileDeploymentOptions
    {
        public int ConfigurationFileId { get; set; }
        public string InstanceName { get; set; }
        public int? VersionNumber { get; set; }
    }
}
