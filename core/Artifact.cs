using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;

namespace Privobex.BuildMaster
{
    /// <summary>
    /// A build artifact: a zip file kept in the artifact library (<see cref="BuildMasterConfig.Artifacts.BasePath"/>,
    /// one folder a build) and recorded in the database.
    /// </summary>
    public sealed class Artifact
    {
        public Artifact(BuildArtifacts_Extended row)
        {
            this.BuildId = row.Build_Id;
            this.Name = row.Artifact_Name;
            this.ApplicationId = row.Application_Id ?? 0;
            this.ApplicationName = row.Application_Name;
            this.ReleaseNumber = row.Release_Number;
            this.BuildNumber = row.Build_Number;
            this.DeployableName = row.Deployable_Name;
            this.Created = row.Created_Date;
        }

        public int BuildId { get; }
        public string Name { get; }
        public int ApplicationId { get; }
        public string ApplicationName { get; }
        public string ReleaseNumber { get; }
        public string BuildNumber { get; }
        public string DeployableName { get; }
        public DateTime Created { get; }
        /// <summary>The artifact's file below the artifact library.</summary>
        public string RelativePath => Path.Combine(this.BuildId.ToString(), this.Name + ".zip");
        /// <summary>The artifact's file.</summary>
        public string FullPath => Path.Combine(BuildMasterConfig.Artifacts.BasePath, this.RelativePath);

        /// <summary>The build's artifact of that name, or null when the build has none.</summary>
        public static async Task<Artifact> GetArtifactAsync(int buildId, string artifactName)
        {
            var row = await DB.Context.Default.Artifacts_GetArtifactAsync(buildId, artifactName).ConfigureAwait(false);
            return row == null ? null : new Artifact(row);
        }

        /// <summary>
        /// Records the artifact of the context's build (replacing one of the same name) and returns
        /// the stream its zip file is written to. The application's storage setting (else the
        /// system's) decides: none is made when artifacts are disabled, and an asset directory can't
        /// be reached here.
        /// </summary>
        public static async Task<Stream> CreateArtifactAsync(IBuildMasterContext context, string artifactName, long length, bool userUploaded = false)
        {
            if (context?.BuildId == null)
                throw new ArgumentException("An artifact must belong to a build.", nameof(context));
            if (string.IsNullOrWhiteSpace(artifactName) || artifactName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new ArgumentException("Invalid artifact name: " + artifactName, nameof(artifactName));
            var config = ApplicationConfiguration.TryCreate(new ApplicationId(context.ApplicationId ?? 0));
            var mode = config?.ArtifactStorageMode ?? BuildMasterConfig.Artifacts.Mode;
            if (mode == ArtifactStorageMode.Disabled)
                throw new InvalidOperationException("Artifacts are disabled for this application.");
            if (mode == ArtifactStorageMode.AssetDirectory)
                throw new InvalidOperationException("Artifacts are stored in an asset directory, which can't be reached.");

            await DB.Context.Default.Artifacts_CreateOrUpdateArtifactAsync(context.BuildId.Value, artifactName, context.DeployableId, context.ExecutionId).ConfigureAwait(false);
            var artifact = await GetArtifactAsync(context.BuildId.Value, artifactName).ConfigureAwait(false);
            Directory.CreateDirectory(Path.GetDirectoryName(artifact.FullPath));
            return new FileStream(artifact.FullPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, true);
        }

        /// <summary>The size of the artifact's file in bytes, or null when there is no file.</summary>
        public Task<long?> GetFileSizeAsync() => Task.FromResult(File.Exists(this.FullPath) ? new FileInfo(this.FullPath).Length : (long?)null);
        public Task<bool> FileExistsAsync() => Task.FromResult(File.Exists(this.FullPath));
        public Task<Stream> OpenAsync() => Task.FromResult<Stream>(new FileStream(this.FullPath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, true));
        public async Task<ZipArchive> OpenZipAsync() => new ZipArchive(await this.OpenAsync().ConfigureAwait(false), ZipArchiveMode.Read);

        /// <summary>Removes the artifact from the database and its file from the artifact library.</summary>
        public async Task DeleteAsync()
        {
            await DB.Context.Default.Artifacts_DeleteArtifactAsync(this.BuildId, this.Name).ConfigureAwait(false);
            if (File.Exists(this.FullPath))
                File.Delete(this.FullPath);
        }
    }
}
