// Replacement for the outside Privobex SDK library: the package sources, i.e. the secure resources of
// a package source type (see Privobex.Extensions.SecureResources.UniversalPackageSource), as the product
// hands them over.
using System;
using System.Collections.Generic;
using Privobex.Extensibility.Operations;

namespace Privobex
{
    partial class SDK
    {
        /// <summary>The product's package sources; set by the product when it loads.</summary>
        public static Func<IEnumerable<PackageSourceInfo>> PackageSourcesProvider { get; set; }

        /// <summary>The package sources (secure resources of a package source type) the product knows.</summary>
        public static IEnumerable<PackageSourceInfo> GetPackageSources() => PackageSourcesProvider?.Invoke() ?? new PackageSourceInfo[0];

        public sealed class PackageSourceInfo
        {
            public SecureResourceInfo ResourceInfo { get; set; }
            public AttachedPackageType PackageType { get; set; }
            public string FeedUrl { get; set; }
            public string ViewPackageUrl { get; set; }
        }
    }
}
