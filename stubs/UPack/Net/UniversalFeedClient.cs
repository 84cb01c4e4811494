// Stand-in for the outside Privobex.UPack library's feed client: universal package feeds are outside
// servers that this program does not reach, so a feed has no packages: searches and version lists
// are empty, and a package's details are not found.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Privobex.UPack.Net
{
    public sealed class UniversalFeedClient
    {
        public UniversalFeedClient(string feedUrl)
        {
            this.FeedUrl = feedUrl;
        }

        public string FeedUrl { get; }

        public Task<IReadOnlyList<RemoteUniversalPackage>> SearchPackagesAsync(string searchTerm) => Task.FromResult<IReadOnlyList<RemoteUniversalPackage>>(new RemoteUniversalPackage[0]);

        public Task<IReadOnlyList<RemoteUniversalPackageVersion>> ListPackageVersionsAsync(UniversalPackageId id, bool includeFileList = false, int? maxCount = null)
        {
            if (id == null)
                throw new ArgumentNullException(nameof(id));
            return Task.FromResult<IReadOnlyList<RemoteUniversalPackageVersion>>(new RemoteUniversalPackageVersion[0]);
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
        public RemoteUniversalPackageVersion(UniversalPackageId fullName, UniversalPackageVersion version)
        {
            this.FullName = fullName;
            this.Version = version;
        }

        public UniversalPackageId FullName { get; }
        public UniversalPackageVersion Version { get; }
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
