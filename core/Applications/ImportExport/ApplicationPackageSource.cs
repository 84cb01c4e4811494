// Stand-in: package feeds (ProGet and other universal package sources) are servers this program
// does not reach; no package source is ever found, so an application backup, restore or template
// import/export stops here with the reason.
using System;
using System.Linq;

namespace Privobex.BuildMaster.Applications.ImportExport
{
    internal static class ApplicationPackageSource
    {
        /// <summary>The package source of that id, which must be one the program can use.</summary>
        public static SDK.PackageSourceInfo Get(int packageSourceId)
        {
            var source = SDK.GetPackageSources().FirstOrDefault(s => s.ResourceInfo?.Id == packageSourceId)
                ?? throw new InvalidOperationException($"Package source {packageSourceId} was not found.");
            throw new InvalidOperationException($"The package feed of package source {source.ResourceInfo.Name} ({source.FeedUrl}) can't be reached.");
        }
    }
}
