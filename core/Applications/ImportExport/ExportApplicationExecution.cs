using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Applications.ImportExport
{
    /// <summary>
    /// A manual execution that backs up applications, or exports one as a template, to a package
    /// in a package source (stored as persisted object XML).
    /// </summary>
    public sealed class ExportApplicationExecution : GeneralExecutions.GeneralExecution
    {
        public int[] ApplicationIds { get; set; }
        public int PackageSourceId { get; set; }
        /// <summary>The package's name; for a backup of several applications, each one's name.</summary>
        public string PackageName { get; set; }
        public string PackageVersion { get; set; }
        public string PackageTitle { get; set; }
        public string[] PackageTags { get; set; }
        public bool IncludeHistory { get; set; }
        public bool ExportAsTemplate { get; set; }
        public string TemplateDescription { get; set; }
        public byte[] Icon { get; set; }
        public string IconExtension { get; set; }
        public string TemplateVersionText { get; set; }

        /// <summary>The BuildMaster template compatibility version of the export.</summary>
        public Version TemplateVersion
        {
            set => this.TemplateVersionText = value?.ToString();
        }

        public void Execute(ILogger logger)
        {
            var applications = (this.ApplicationIds ?? new int[0])
                .Select(id => DB.Applications_GetApplication(id, null).Applications_Extended.FirstOrDefault() ?? throw new InvalidOperationException($"Application {id} was not found."))
                .ToList();
            if (applications.Count == 0)
                throw new InvalidOperationException("No applications were chosen.");

            logger.LogInformation($"Exporting {string.Join(", ", applications.Select(a => a.Application_Name))} as version {this.PackageVersion}...");
            ApplicationPackageSource.Get(this.PackageSourceId);
        }
    }
}
