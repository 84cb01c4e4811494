using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Extensibility.Credentials;
using Privobex.UPack;
using Privobex.UPack.Net;

namespace Privobex.BuildMaster.Packages
{
    /// <summary>
    /// Stand-in for the client of a ProGet package source (an outside package feed): the feed is not
    /// reached, so it holds no packages (see <see cref="UniversalFeedClient"/>). The "Templates"
    /// source that the application templates come from is a package source named Templates; none can
    /// be made here, since no package source type is installed.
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

        /// <exception cref="InvalidOperationException">There is no Templates package source, and none can be made here.</exception>
        public static async Task EnsureTemplatesSourceAsync()
        {
            if (await TryCreateTemplatesSourceAsync().ConfigureAwait(false) == null)
                throw new InvalidOperationException("There is no \"" + TemplatesSourceName + "\" package source, and none can be created: package feeds are outside servers that this installation does not reach.");
        }

        /// <summary>The details of a romp package in the feed.</summary>
        /// <exception cref="InvalidOperationException">The package is not in the feed.</exception>
        public async Task<RompPackInfo> GetRompPackInfoAsync(string packageName, string packageVersion)
        {
            var id = UniversalPackageId.Parse(packageName);
            var versions = await this.UpackFeed.ListPackageVersionsAsync(id).ConfigureAwait(false);
            var version = versions.FirstOrDefault(v => v.Version.ToString() == packageVersion)
                ?? throw new InvalidOperationException($"Package {id} {packageVersion} was not found in the package source {this.PackageSourceData.ResourceInfo?.Name}.");
            return new RompPackInfo(new RemoteUniversalPackage(version.FullName, version.Version));
        }
    }

    public sealed class RompPackInfo
    {
        public RompPackInfo(RemoteUniversalPackage package) => this.Package = package;

        public RemoteUniversalPackage Package { get; }
    }
}
