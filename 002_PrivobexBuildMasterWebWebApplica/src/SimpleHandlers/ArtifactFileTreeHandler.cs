/*
 * Returns, as JSON, one level of the folder tree inside a build artifact's zip file. The request
 * form names the build, the artifact and an optional folder path. After an authorization check and
 * the lookups, GetZipEntryInfo turns the whole archive into a DirectoryEntryInfo tree,
 * GetDescendantDirectory finds the requested folder, and that folder's direct subfolders and files
 * are serialized. The tree is rebuilt on every request.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using System.Web;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Files;
using Privobex.BuildMaster.Web.Security;
using Privobex.Diagnostics;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using Newtonsoft.Json;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers
{
    [CanonicalUrl("/_h/artifact-file-tree")]
    internal sealed class ArtifactFileTreeHandler : SimpleAsyncHandler
    {
        protected override string ResponseContentType => "application/json";

        protected override async Task ProcessRequestAsync(HttpContext context)
        {
            // Normalizes the requested folder so "\bin\x\" becomes "bin/x"; below, a single
            // leading slash is added before it is looked up in the tree.
            var path = (context.Request.Form["path"] ?? string.Empty).Replace('\\', '/').Trim('/');
            int? applicationId = AH.ParseInt(context.Request.Form["applicationId"]);
            string releaseNumber = context.Request.Form["releaseNumber"];
            string buildNumber = context.Request.Form["buildNumber"];
            string artifactName = context.Request.Form["artifactName"];

            if (new[] { buildNumber, artifactName }.Any(s => string.IsNullOrEmpty(s)))
                throw new InvalidOperationException("Invalid arguments supplied for artifact search.");

            if (!WebUserContext.CanPerformTask(BuildMasterSecuredTask.ViewBuilds, applicationId: applicationId))
                throw new SecurityException("User is not authorized to view artifact.");

            var build = Data.DB.Builds_GetBuildSlim(applicationId, AH.NullIf(releaseNumber, string.Empty), buildNumber);
            if (build == null)
                throw new HttpException(404, "Build not found.");

            var artifact = await Artifact.GetArtifactAsync(build.Build_Id, artifactName);
            if (artifact == null)
                throw new InvalidOperationException("Artifact not found.");

            if (!await artifact.FileExistsAsync())
                throw new FileNotFoundException("Artifact could not be found on disk.");

            DirectoryEntryInfo entryInfo;

            // The archive is fully read into the tree inside the using block, so the zip is closed
            // before any JSON is written.
            using (var zip = await artifact.OpenZipAsync())
            {
                entryInfo = GetZipEntryInfo(zip);
            }

            if (!string.IsNullOrEmpty(path))
                entryInfo = GetDescendantDirectory(entryInfo, "/" + path);

            // Subfolders always report hasChildren as true without their contents being checked,
            // and folders are listed before files in the output.
            var directories = entryInfo.SubDirectories.Select(d => new
            {
                text = d.Name,
                id = d.Path,
                hasChildren = true,
                type = "default"
            });

            var files = entryInfo.Files.Select(f => new
            {
                text = f.Name,
                id = f.Path,
                hasChildren = false,
                type = "file"
            });

            var serializer = JsonSerializer.CreateDefault();
            serializer.Serialize(context.Response.Output, directories.Concat(files));
        }

        /// <summary>
        /// Depth-first search that descends only into subfolders whose Path is a prefix of the
        /// target path and returns null when no folder's Path equals it; for a target of bin/x it
        /// enters bin and then x.
        /// </summary>
        private static DirectoryEntryInfo GetDescendantDirectory(DirectoryEntryInfo entryInfo, string path)
        {
            if (entryInfo.Path == path)
                return entryInfo;

            foreach (var sub in entryInfo.SubDirectories)
            {
                if (path.StartsWith(sub.Path))
                {
                    var result = GetDescendantDirectory(sub, path);
                    if (result != null)
                        return result;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds a folder tree from the archive's flat entry list. Names are split on both slash
        /// kinds; an entry ending in a slash is a folder, so all its parts become folders, and any
        /// other entry is a file named by its last part. For "bin/lib/a.dll" the folders bin and
        /// lib are found or created and a.dll is added to lib, and a later "bin/b.dll" reuses the
        /// existing bin.
        /// </summary>
        private static DirectoryEntryInfo GetZipEntryInfo(ZipArchive zipFile)
        {
            var root = new DirectoryEntryBuilder(string.Empty);

            foreach (var entry in zipFile.Entries)
            {
                var addTo = root;
                var pathParts = entry.FullName.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var part in pathParts.Take((entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\")) ? pathParts.Length : pathParts.Length - 1))
                {
                    var existing = addTo.Directories.Where(d => d.Name == part).FirstOrDefault();
                    if (existing == null)
                        existing = addTo.Directories.Add(part);
                    addTo = existing;
                }
                if (!entry.FullName.EndsWith("/") && !entry.FullName.EndsWith("\\"))
                {
                    addTo.AddFile(pathParts.Last(), entry.Length, entry.LastWriteTime.DateTime, default(FileAttributes)); // lastWriteTime is not strictly the same as ModifiedDate, but it will work for our purposes
                }
            }

            return root.ToDirectoryEntryInfo("/");
        }
    }
}
