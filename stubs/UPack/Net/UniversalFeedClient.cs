// Replacement for the outside Privobex.UPack library's feed client: a universal package feed kept in
// a folder of this machine, which the feed URL names (file:///path or a rooted path). Each package is a
// .upack file (a zip with upack.json, holding the package's group, name and version, and its content
// under package/) anywhere below the folder. A feed at any other URL is a server this program does not
// reach: it has no packages, and nothing can be written to it.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Privobex.UPack.Net
{
    public sealed class UniversalFeedClient
    {
        public UniversalFeedClient(string feedUrl)
        {
            this.FeedUrl = feedUrl;
        }

        public string FeedUrl { get; }

        /// <summary>The newest version of each package whose name (with its group) contains the term; every package for none.</summary>
        public Task<IReadOnlyList<RemoteUniversalPackage>> SearchPackagesAsync(string searchTerm)
        {
            IReadOnlyList<RemoteUniversalPackage> packages = this.GetPackageFiles()
                .Where(p => string.IsNullOrEmpty(searchTerm) || p.Id.ToString().IndexOf(searchTerm, StringComparison.OrdinalIgnoreCase) >= 0)
                .GroupBy(p => p.Id)
                .Select(g => g.OrderByDescending(p => p.Version).First())
                .Select(p => new RemoteUniversalPackage(p.Id, p.Version, p.GetSHA1()))
                .ToList();
            return Task.FromResult(packages);
        }

        /// <summary>The versions of the package, newest first (at most <paramref name="maxCount"/>).</summary>
        public Task<IReadOnlyList<RemoteUniversalPackageVersion>> ListPackageVersionsAsync(UniversalPackageId id, bool includeFileList = false, int? maxCount = null)
        {
            if (id == null)
                throw new ArgumentNullException(nameof(id));

            IReadOnlyList<RemoteUniversalPackageVersion> versions = this.GetPackageFiles()
                .Where(p => p.Id.Equals(id))
                .OrderByDescending(p => p.Version)
                .Take(maxCount ?? int.MaxValue)
                .Select(p => new RemoteUniversalPackageVersion(p.Id, p.Version, p.GetSHA1()))
                .ToList();
            return Task.FromResult(versions);
        }

        /// <summary>The content of the package file (a .upack zip).</summary>
        /// <exception cref="InvalidOperationException">The feed has no such package.</exception>
        public Task<Stream> GetPackageStreamAsync(UniversalPackageId id, UniversalPackageVersion version)
        {
            var file = this.GetPackageFiles().FirstOrDefault(p => p.Id.Equals(id) && p.Version.Equals(version))
                ?? throw new InvalidOperationException($"Package {id} {version} was not found in the feed {this.FeedUrl}.");
            return Task.FromResult<Stream>(File.OpenRead(file.Path));
        }

        /// <summary>Adds the package (a .upack zip) to the feed, replacing one of the same name and version.</summary>
        public async Task UploadPackageAsync(Stream package)
        {
            var folder = this.GetFolder() ?? throw new InvalidOperationException($"The package feed {this.FeedUrl} can't be reached: only a feed in a folder of this machine can be written.");
            Directory.CreateDirectory(folder);
            var temp = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (var file = File.Create(temp))
                {
                    await package.CopyToAsync(file).ConfigureAwait(false);
                }

                var info = PackageFile.Read(temp) ?? throw new InvalidOperationException("The package has no upack.json with its name and version.");
                var target = Path.Combine(folder, Path.Combine((info.Id.Group ?? string.Empty).Split('/')), info.Id.Name + "." + info.Version + ".upack");
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(temp, target, true);
            }
            finally
            {
                File.Delete(temp);
            }
        }

        private string GetFolder()
        {
            if (string.IsNullOrWhiteSpace(this.FeedUrl))
                return null;
            if (Uri.TryCreate(this.FeedUrl, UriKind.Absolute, out var uri) && uri.IsFile)
                return uri.LocalPath;
            return Path.IsPathRooted(this.FeedUrl) ? this.FeedUrl : null;
        }

        private IEnumerable<PackageFile> GetPackageFiles()
        {
            var folder = this.GetFolder();
            if (folder == null || !Directory.Exists(folder))
                return Enumerable.Empty<PackageFile>();

            return Directory.EnumerateFiles(folder, "*.upack", SearchOption.AllDirectories)
                .Select(PackageFile.Read)
                .Where(p => p != null)
                .ToList();
        }

        private sealed class PackageFile
        {
            public string Path { get; private set; }
            public UniversalPackageId Id { get; private set; }
            public UniversalPackageVersion Version { get; private set; }

            /// <summary>The package's name and version from its upack.json; null when it has none (or is no zip).</summary>
            public static PackageFile Read(string path)
            {
                try
                {
                    using (var zip = ZipFile.OpenRead(path))
                    {
                        var entry = zip.GetEntry("upack.json");
                        if (entry == null)
                            return null;
                        using (var reader = new StreamReader(entry.Open()))
                        {
                            var json = JObject.Parse(reader.ReadToEnd());
                            var group = (string)json["group"];
                            return new PackageFile
                            {
                                Path = path,
                                Id = new UniversalPackageId(string.IsNullOrEmpty(group) ? (string)json["name"] : group + "/" + (string)json["name"]),
                                Version = UniversalPackageVersion.Parse((string)json["version"])
                            };
                        }
                    }
                }
                catch (Exception ex) when (ex is InvalidDataException || ex is IOException || ex is FormatException || ex is Newtonsoft.Json.JsonException || ex is ArgumentException)
                {
                    return null;
                }
            }

            public HexString GetSHA1()
            {
                using (var sha1 = SHA1.Create())
                using (var file = File.OpenRead(this.Path))
                {
                    return new HexString(sha1.ComputeHash(file));
                }
            }
        }
    }

    /// <summary>A package found in a feed.</summary>
    public sealed class RemoteUniversalPackage
    {
        public RemoteUniversalPackage(UniversalPackageId fullName, UniversalPackageVersion version, HexString sha1 = null)
        {
            this.FullName = fullName;
            this.Version = version;
            this.SHA1 = sha1;
        }

        public UniversalPackageId FullName { get; }
        public UniversalPackageVersion Version { get; }
        public HexString SHA1 { get; }
    }

    /// <summary>A version of a package found in a feed.</summary>
    public sealed class RemoteUniversalPackageVersion
    {
        public RemoteUniversalPackageVersion(UniversalPackageId fullName, UniversalPackageVersion version, HexString sha1 = null)
        {
            this.FullName = fullName;
            this.Version = version;
            this.SHA1 = sha1;
        }

        public UniversalPackageId FullName { get; }
        public UniversalPackageVersion Version { get; }
        public HexString SHA1 { get; }
    }

    /// <summary>Bytes written as hexadecimal text (a package's hash).</summary>
    public sealed class HexString
    {
        private readonly byte[] bytes;

        public HexString(byte[] bytes) => this.bytes = bytes ?? new byte[0];

        public byte[] ToByteArray() => (byte[])this.bytes.Clone();
        public override string ToString() => BitConverter.ToString(this.bytes).Replace("-", "").ToLowerInvariant();
    }
}
