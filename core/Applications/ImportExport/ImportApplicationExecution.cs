/*
 * Imports an application from a universal package in a package source. Execute checks the target
 * name against OverwriteBehavior and fetches the package from the source's feed. It reads the
 * package's content and the tags in upack.json, then either creates a new application (under a
 * free name with Rename) or reuses the existing one's id. It writes the content to that id and
 * drops the application cache. The feed calls are blocked on, so Execute runs synchronously.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json.Linq;
using Privobex.BuildMaster.Data;
using Privobex.Diagnostics;
using Privobex.Extensibility.UserDirectories;
using Privobex.Serialization;
using Privobex.UPack;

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

        /// <summary>
        /// Reads the package (the newest version when none is given) from the package source's feed,
        /// and makes the application from it, or with <see cref="OverwriteBehavior.Merge"/> or
        /// <see cref="OverwriteBehavior.Overwrite"/> adds it to the existing one.
        /// </summary>
        public void Execute(ILogger logger)
        {
            // The raw PackageName string is the fallback, so a null, empty or blank
            // ApplicationName imports under the package's name.
            var name = string.IsNullOrWhiteSpace(this.ApplicationName) ? this.PackageName : this.ApplicationName;
            var existing = DB.Applications_GetApplication(null, name).Applications_Extended.FirstOrDefault();
            // Default, which is the same value as DoNotOverwrite, fails here before the feed is
            // contacted; Rename, Merge and Overwrite go on.
            if (this.OverwriteBehavior == OverwriteBehavior.Default && existing != null)
                throw new InvalidOperationException($"Application {name} already exists.");

            var feed = ApplicationPackageSource.GetFeed(this.PackageSourceId);
            var id = UniversalPackageId.Parse(this.PackageName);
            // With no version given, the first entry the feed lists is taken; a package with no
            // versions fails, and the message includes the feed's URL.
            var version = string.IsNullOrWhiteSpace(this.PackageVersion)
                ? feed.ListPackageVersionsAsync(id).GetAwaiter().GetResult().FirstOrDefault()?.Version ?? throw new InvalidOperationException($"Package {id} was not found in {feed.FeedUrl}.")
                : UniversalPackageVersion.Parse(this.PackageVersion);
            logger.LogInformation($"Importing {id} {version} as {name}...");

            ApplicationPackageContent content;
            string[] tags;
            // Content and tags are read while the zip is open; after this block the stream is
            // closed, and later steps use only these two values. Tags are null when upack.json has
            // no tags property.
            using (var stream = feed.GetPackageStreamAsync(id, version).GetAwaiter().GetResult())
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                content = ApplicationPackageContent.Read(zip);
                using (var reader = new StreamReader(zip.GetEntry("upack.json").Open()))
                    tags = JObject.Parse(reader.ReadToEnd())["tags"]?.ToObject<string[]>();
            }

            // The loop first re-checks the original name, which exists, then tries numbered names
            // until one is free: with Accounts and Accounts (2) taken, the import is named
            // Accounts (3). Clearing existing sends it to the create branch.
            if (existing != null && this.OverwriteBehavior == OverwriteBehavior.Rename)
            {
                var baseName = name;
                for (int i = 2; DB.Applications_GetApplication(null, name).Applications_Extended.Any(); i++)
                    name = $"{baseName} ({i})";
                existing = null;
            }

            int applicationId;
            if (existing == null)
            {
                // A configuration that can't be read gives a default one, so the import still goes
                // on; the package's id, version and tags are recorded on it either way.
                if (!Persistence.TryDeserializeFromPersistedObjectXml(content.Configuration, out ApplicationConfiguration config))
                    config = new ApplicationConfiguration();
                config.ImportedPackageName = id.ToString();
                config.ImportedPackageVersion = version.ToString();
                config.ImportedPackageTags = tags;

                // The group is matched by name, ignoring case; with no matching group the
                // application gets a null group.
                var groupId = DB.ApplicationGroups_GetApplicationGroups().FirstOrDefault(g => string.Equals(g.ApplicationGroup_Name, content.GroupName, StringComparison.OrdinalIgnoreCase))?.ApplicationGroup_Id;
                // A non-empty RaftName wins; otherwise the package's raft is used only if a raft
                // of that name exists here, else null.
                var raftName = AH.NullIf(this.RaftName, string.Empty) ?? (content.RaftName != null && DB.Rafts_GetRaft(null, content.RaftName) != null ? content.RaftName : null);
                applicationId = DB.Applications_CreateApplication(name, content.ReleaseNumberScheme, content.BuildNumberScheme, groupId, this.CreatedByUserName, DateTime.UtcNow, this.CreatedByUserName, DateTime.UtcNow,
                    content.Description, config.SerializeToPersistedObjectXml(), raftName, null).Value;
                logger.LogInformation($"Application {name} (id {applicationId}) was created.");
            }
            else
            {
                // Merge and Overwrite both take this path: the package's content is written onto
                // the existing application's id.
                applicationId = existing.Application_Id;
                logger.LogInformation($"Adding the package's configuration to application {name} (id {applicationId}).");
            }

            content.WriteTo(applicationId);
            // The cache is dropped after the write so that later readers load the new or changed
            // application.
            ApplicationCache.Invalidate();
            logger.LogInformation($"Imported {content.Deployables.Count} deployables, {content.RaftItems.Count} scripts, pipelines and other raft items, and {content.Variables.Count} variables.");
        }
    }
}
