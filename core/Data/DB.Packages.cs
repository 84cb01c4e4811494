/*
 * Records build packages and reads them back, each row joined to its build so the package carries
 * an application id taken from the build or, failing that, from the build's release. Creation
 * returns the new id through RETURNING, and the other calls look up, toggle or delete one row by
 * package id.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Data;

namespace Privobex.BuildMaster.Data
{
    partial class DB
    {
        /// <summary>
        /// Forwards to the default context; packageHash and feedType stay null when omitted.
        /// </summary>
        public static Task<int> Packages_CreatePackageAsync(string packageName, string packageSourceName, string versionText, int buildId, byte[] packageHash = null, string feedType = null) => Context.Default.Packages_CreatePackageAsync(packageName, packageSourceName, versionText, buildId, packageHash, feedType);

        partial class Context
        {
            /// <summary>
            /// Shared SELECT that stops before WHERE, so callers append their own filter. The inner
            /// join drops packages whose build row is gone, while the left join keeps builds that
            /// have no release.
            /// </summary>
            private const string PackagesSql =
                "SELECT p.Package_Id, p.Build_Id, COALESCE(b.Application_Id, r.Application_Id) AS Application_Id, p.Package_Name, p.PackageSource_Name, p.Version_Text, p.Package_Hash,"
                + " p.PackageType_Code, p.Active_Indicator, p.CreatedOn_Date"
                + " FROM BuildPackages p JOIN Builds b ON b.Build_Id = p.Build_Id LEFT JOIN Releases r ON r.Release_Id = b.Release_Id";

            /// <summary>Attaches the package (from the package source) to the build and returns its id.</summary>
            public Task<int> Packages_CreatePackageAsync(string packageName, string packageSourceName, string versionText, int buildId, byte[] packageHash = null, string feedType = null) => this.ScalarAsync<int>(
                "INSERT INTO BuildPackages (Build_Id, Package_Name, PackageSource_Name, Version_Text, Package_Hash, PackageType_Code)"
                + " VALUES (@buildId, @packageName, @packageSourceName, @versionText, @packageHash, @feedType) RETURNING Package_Id",
                new { packageName, packageSourceName, versionText, buildId, packageHash, feedType });

            /// <summary>The packages attached to the build, in the order attached.</summary>
            public List<BuildPackages_Extended> Packages_GetPackages(int buildId) => this.Query<BuildPackages_Extended>(PackagesSql + " WHERE p.Build_Id = @buildId ORDER BY p.Package_Id", new { buildId });
            public Task<BuildPackages_Extended> Packages_GetPackageAsync(int packageId) => this.QueryFirstAsync<BuildPackages_Extended>(PackagesSql + " WHERE p.Package_Id = @packageId", new { packageId });
            /// <summary>
            /// The YNIndicator is cast to bool before binding, so the column receives a boolean.
            /// </summary>
            public Task Packages_SetActiveAsync(int packageId, YNIndicator active) => this.ExecuteAsync("UPDATE BuildPackages SET Active_Indicator = @active WHERE Package_Id = @packageId", new { packageId, active = (bool)active });
            /// <summary>
            /// Removes only the package row and leaves the build untouched.
            /// </summary>
            public Task Packages_DeletePackageAsync(int packageId) => this.ExecuteAsync("DELETE FROM BuildPackages WHERE Package_Id = @packageId", new { packageId });
        }
    }
}
