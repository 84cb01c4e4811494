using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.Extensibility.Credentials;
using Privobex.Extensions.SecureResources;
using Privobex.Serialization;
using Privobex.UPack;
using Privobex.UPack.Net;

namespace Privobex.BuildMaster.Packages
{
    /// <summary>
    /// The client of a package source: its universal package feed (see <see cref="UniversalFeedClient"/>,
    /// which reaches a feed in a folder of this machine). The "Templates" source that the application
    /// templates come from is the package source named Templates; when it is missing it is made with a
    /// feed in the program's data folder.
    /// </summary>
    public sealed class ProGetClient
    {
        public const string TemplatesSourceName = "Templates";

        public ProGetClient(SDK.PackageSourceInfo source, CredentialResolutionContext context = null)
        {
            this.PackageSourceData = source ?? throw new ArgumentNullException(nameof(source));
            this.Context = context;
            this.UpackFeed = new UniversalFeedClient(source.FeedUrl);
        }

        public SDK.PackageSourceInfo PackageSourceData { get; }
        public CredentialResolutionContext Context { get; }
        public UniversalFeedClient UpackFeed { get; }

        /// <summary>The Templates package source's client, or null when there is no such source.</summary>
        public static Task<ProGetClient> TryCreateTemplatesSourceAsync()
        {
            var source = SDK.GetPackageSources().FirstOrDefault(s => string.Equals(s.ResourceInfo?.Name, TemplatesSourceName, StringComparison.OrdinalIgnoreCase));
            return Task.FromResult(source == null ? null : new ProGetClient(source));
        }

        /// <summary>
        /// Makes the global Templates package source when there is none: a universal package source whose
        /// feed is the Templates folder beside the program's other data (Privobex/BuildMaster in the common
        /// application data folder).
        /// </summary>
        public static async Task EnsureTemplatesSourceAsync()
        {
            if (await TryCreateTemplatesSourceAsync().ConfigureAwait(false) != null)
                return;

            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Privobex", "BuildMaster", TemplatesSourceName);
            var source = new UniversalPackageSource { FeedUrl = new Uri(folder).AbsoluteUri };
            DB.SecureResources_CreateOrUpdateSecureResource(TemplatesSourceName, "Application templates", null, source.SerializeToPersistedObjectXml(), null, null);
        }

        /// <summary>The details of a romp package in the feed (the newest version when none is given).</summary>
        /// <exception cref="InvalidOperationException">The package is not in the feed.</exception>
        public async Task<RompPackInfo> GetRompPackInfoAsync(string packageName, string packageVersion)
        {
            var id = UniversalPackageId.Parse(packageName);
            var versions = await this.UpackFeed.ListPackageVersionsAsync(id).ConfigureAwait(false);
            var version = versions.FirstOrDefault(v => string.IsNullOrWhiteSpace(packageVersion) || v.Version.ToString() == packageVersion.Trim())
                ?? throw new InvalidOperationException($"Package {id} {packageVersion} was not found in the package source {this.PackageSourceData.ResourceInfo?.Name}.");
            return new RompPackInfo(new RemoteUniversalPackage(version.FullName, version.Version, version.SHA1));
        }
    }

    public sealed class RompPackInfo
    {
        public RompPackInfo(RemoteUniversalPackage package) => this.Package = package;

        public RemoteUniversalPackage Package { get; }
    }
}
