using System;
using Privobex.Diagnostics;
using Privobex.Extensibility.UserDirectories;

namespace Privobex.BuildMaster.Applications.ImportExport
{
    /// <summary>
    /// A manual execution that makes (or restores) an application from a package in a package
    /// source (stored as persisted object XML).
    /// </summary>
    public sealed class ImportApplicationExecution : GeneralExecutions.GeneralExecution
    {
        public int PackageSourceId { get; set; }
        public string PackageName { get; set; }
        public string PackageVersion { get; set; }
        /// <summary>The new application's name; the package's when null.</summary>
        public string ApplicationName { get; set; }
        public OverwriteBehavior OverwriteBehavior { get; set; }
        public bool CreateMissingEnvironments { get; set; }
        public bool ImportHistory { get; set; }
        public string RaftName { get; set; }
        public string CreatedByUserName { get; set; }

        /// <summary>The user who asked for the import; only the name is kept.</summary>
        public IUserDirectoryUser CreatedByUser
        {
            set => this.CreatedByUserName = value?.Name;
        }

        public void Execute(ILogger logger)
        {
            var name = string.IsNullOrWhiteSpace(this.ApplicationName) ? this.PackageName : this.ApplicationName;
            if (this.OverwriteBehavior == OverwriteBehavior.Default && ApplicationCache.GetApplication(name) != null)
                throw new InvalidOperationException($"Application {name} already exists.");

            logger.LogInformation($"Importing {this.PackageName} {this.PackageVersion} as {name}...");
            ApplicationPackageSource.Get(this.PackageSourceId);
        }
    }
}
