/*
 * Converts between the package type codes stored in the database and AttachedPackageType; there
 * are no display names.
 */
using Privobex.Extensibility.Operations;

namespace Privobex.BuildMaster.Data.Domains
{
    /// <summary>BuildPackages.PackageType_Code: U a universal package (ProGet feed), N a NuGet package.</summary>
    public static class PackageTypes
    {
        public const string Universal = "U";
        public const string NuGet = "N";

        /// <summary>
        /// Any type other than NuGet is stored as "U".
        /// </summary>
        public static string FromAttachedPackageType(AttachedPackageType type) => type == AttachedPackageType.NuGet ? NuGet : Universal;
        /// <summary>
        /// Any code other than "N", null or unknown codes included, reads as ProGet.
        /// </summary>
        public static AttachedPackageType ToAttachedPackageType(string code) => code == NuGet ? AttachedPackageType.NuGet : AttachedPackageType.ProGet;
    }
}
