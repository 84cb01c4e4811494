/*
 * Loads the chosen applications from the database, then builds one zip package per application in
 * memory and uploads it to the feed of the chosen package source. Each package holds a upack.json
 * manifest, an optional icon entry and the application's content from ApplicationPackageContent.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json.Linq;
using Privobex.BuildMaster.Data;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Applications.ImportExport
{
    /// <summary>
    /// A manual execution that backs up applications, or exports one as a template, to packages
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
            // The version is kept only as text; setting null clears that text.
            set => this.TemplateVersionText = value?.ToString();
        }

        /// <summary>
        /// Writes each application as a package (see <see cref="ApplicationPackageContent"/>) of this
        /// version to the package source's feed: named <see cref="PackageName"/> when one application is
        /// exported, else by the application's name.
        /// </summary>
        public void Execute(ILogger logger)
        {
            // A null ApplicationIds counts as none. ToList resolves every id before the feed is
            // looked up, so one missing application stops the export before any package is
            // uploaded.
            var applications = (this.ApplicationIds ?? new int[0])
                .Select(id => DB.Applications_GetApplication(id, null).Applications_Extended.FirstOrDefault() ?? throw new InvalidOperationException($"Application {id} was not found."))
                .ToList();
            if (applications.Count == 0)
                throw new InvalidOperationException("No applications were chosen.");

            // The feed is found once, before the loop, so an unknown package source throws before
            // anything is written.
            var feed = ApplicationPackageSource.GetFeed(this.PackageSourceId);
            foreach (var application in applications)
            {
                // For example, ApplicationIds {3} with PackageName "web" gives a package named
                // "web". With ids {3, 4}, PackageName is ignored and each package takes its
                // application's own name.
                var name = applications.Count == 1 && !string.IsNullOrWhiteSpace(this.PackageName) ? this.PackageName : application.Application_Name;
                logger.LogInformation($"Exporting {application.Application_Name} as package {name} {this.PackageVersion}...");

                using (var stream = new MemoryStream())
                {
                    // leaveOpen is true, so disposing the archive at the end of this block
                    // finishes the zip while the memory stream stays usable for the upload.
                    using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
                    {
                        var manifest = new JObject
                        {
                            ["name"] = name,
                            ["version"] = this.PackageVersion,
                            ["title"] = this.PackageTitle ?? application.Application_Name,
                            ["description"] = this.TemplateDescription ?? application.Application_Description,
                            ["tags"] = new JArray(this.PackageTags ?? new string[0])
                        };
                        if (this.Icon != null)
                        {
                            // The manifest points to the icon by the same entry name that is
                            // written next; IconExtension is used as it is given.
                            manifest["icon"] = "package://icon." + this.IconExtension;
                            using (var icon = zip.CreateEntry("icon." + this.IconExtension).Open())
                                icon.Write(this.Icon, 0, this.Icon.Length);
                        }
                        using (var writer = new StreamWriter(zip.CreateEntry("upack.json").Open()))
                            writer.Write(manifest.ToString());

                        // The application's content goes into the same archive after the manifest
                        // and icon entries.
                        ApplicationPackageContent.Read(application).Write(zip);
                    }

                    // Writing left the position at the end of the stream, so it is rewound before
                    // the upload reads the stream from the start.
                    stream.Position = 0;
                    feed.UploadPackageAsync(stream).GetAwaiter().GetResult();
                }

                logger.LogInformation($"Package {name} {this.PackageVersion} was written to {feed.FeedUrl}.");
            }

            // IncludeHistory only adds this log line; the packages are built the same way with or
            // without it.
            if (this.IncludeHistory)
                logger.LogInformation("The applications' history (releases, builds and executions) is not part of the packages.");
        }
    }
}
