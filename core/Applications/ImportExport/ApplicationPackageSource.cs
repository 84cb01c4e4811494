using System;
using System.Linq;
using Privobex.UPack.Net;

namespace Privobex.BuildMaster.Applications.ImportExport
{
    internal static class ApplicationPackageSource
    {
        /// <summary>The feed of the package source of that id.</summary>
        /// <exception cref="InvalidOperationException">There is no such package source.</exception>
        public static UniversalFeedClient GetFeed(int packageSourceId)
        {
            var source = SDK.GetPackageSources().FirstOrDefault(s => s.ResourceInfo?.Id == packageSourceId)
                ?? throw new InvalidOperationException($"Package source {packageSourceId} was not found.");
            return new UniversalFeedClient(source.FeedUrl);
        }
    }
}
