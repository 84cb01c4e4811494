// Stand-in: package sources are outside package feeds (ProGet, NuGet). No package source types are
// installed in this program, so none are found.
using System.Collections.Generic;
using Privobex.Extensibility.Operations;

namespace Privobex
{
    partial class SDK
    {
        /// <summary>The package sources (secure resources of a package source type) the product knows.</summary>
        public static IEnumerable<PackageSourceInfo> GetPackageSources() => new PackageSourceInfo[0];

        public sealed class PackageSourceInfo
        {
            public SecureResourceInfo ResourceInfo { get; set; }
            public AttachedPackageType PackageType { get; set; }
            public string FeedUrl { get; set; }
            public string ViewPackageUrl { get; set; }
        }
    }
}
