using System;
using System.IO;
using System.Linq;
using Privobex.Agents;
using Privobex.BuildMaster.ConfigurationFiles;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Extensibility.ManualExecutions
{
    /// <summary>
    /// A manual execution that deploys a configuration file instance's version to a server (stored as
    /// persisted object XML): the text as <see cref="ConfigurationFileDeployer"/> makes it is written
    /// through the server's agent, and the deployment is recorded.
    /// </summary>
    public sealed class DeployConfigFileExecution : GeneralExecutions.GeneralExecution
    {
        public int ConfigFileId { get; set; }
        public string InstanceName { get; set; }
        public int Version { get; set; }
        /// <summary>The directory on the server.</summary>
        public string DeployPath { get; set; }
        /// <summary>The file name; the name of the file's own path when null.</summary>
        public string FileName { get; set; }
        public int ServerId { get; set; }

        /// <summary>Deploys the file; false (with the reasons logged) when it could not be.</summary>
        public bool Execute(ILogger logger, int? executionId = null)
        {
            if (logger == null)
                throw new ArgumentNullException(nameof(logger));

            var version = DB.ConfigurationFiles_GetConfigurationFileVersion(this.ConfigFileId, this.InstanceName, this.Version).FirstOrDefault();
            if (version == null)
            {
                logger.LogError($"Version {this.Version} of instance {this.InstanceName} of configuration file {this.ConfigFileId} was not found.");
                return false;
            }

            var deployer = new ConfigurationFileDeployer(new ConfigurationFileDeploymentOptions { ConfigurationFileId = this.ConfigFileId, InstanceName = this.InstanceName, VersionNumber = this.Version });
            deployer.MessageLogged += (s, e) => logger.Log(e.Level, e.Message);

            var context = new ManualConfigurationFileDeploymentContext(version, this.ServerId);
            var text = new StringWriter();
            if (!deployer.WriteAsync(context, context, text).GetAwaiter().GetResult())
                return false;

            var fileName = string.IsNullOrEmpty(this.FileName) ? Privobex.IO.PathEx.GetFileName(version.FilePath_Text) : this.FileName;
            var path = string.IsNullOrEmpty(this.DeployPath) ? fileName
                : this.DeployPath.EndsWith("/") || this.DeployPath.EndsWith("\\") ? this.DeployPath + fileName
                : this.DeployPath + (this.DeployPath.Contains("\\") && !this.DeployPath.Contains("/") ? "\\" : "/") + fileName;
            var contents = text.ToString();

            logger.LogInformation($"Writing {version.FilePath_Text} ({this.InstanceName} v{this.Version}) to {path} on server {this.ServerId}...");
            using (var agent = BuildMasterAgent.Create(this.ServerId))
            {
                agent.GetService<IRemoteMethodExecuter>().InvokeFunc(() =>
                {
                    var directory = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(directory))
                        Directory.CreateDirectory(directory);
                    File.WriteAllText(path, contents, new System.Text.UTF8Encoding(false));
                    return true;
                });
            }

            DB.ConfigurationFiles_CreateDeployment(this.ConfigFileId, this.InstanceName, this.Version, this.ServerId, path, executionId);
            logger.LogInformation("Configuration file deployed.");
            return true;
        }
    }
}
