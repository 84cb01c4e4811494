/*
 * Provides the data access for container images attached to builds. Static DB members forward to
 * Context.Default, whose methods run SQL against the BuildContainers table. All reads share
 * ContainersSql, which adds each container's application id from its build or, failing that, from
 * the build's release.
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
        /// Forwards to the default context, so callers need no Context instance.
        /// </summary>
        public static Task<int> Containers_CreateContainerAsync(string repositoryName, string containerSourceName, string tagName, int buildId, string imageDigest = null) => Context.Default.Containers_CreateContainerAsync(repositoryName, containerSourceName, tagName, buildId, imageDigest);

        partial class Context
        {
            /// <summary>
            /// COALESCE prefers the build's own application id and falls back to its release's; the
            /// inner JOIN on Builds drops containers whose build row is missing, while LEFT JOIN
            /// keeps builds with no release.
            /// </summary>
            private const string ContainersSql =
                "SELECT c.Container_Id, c.Build_Id, COALESCE(b.Application_Id, r.Application_Id) AS Application_Id, c.Repository_Name, c.ContainerSource_Name, c.Tag_Name, c.Image_Digest,"
                + " c.Active_Indicator, c.CreatedOn_Date"
                + " FROM BuildContainers c JOIN Builds b ON b.Build_Id = c.Build_Id LEFT JOIN Releases r ON r.Release_Id = b.Release_Id";

            /// <summary>Attaches the container image (from the container source) to the build and returns its id.</summary>
            public Task<int> Containers_CreateContainerAsync(string repositoryName, string containerSourceName, string tagName, int buildId, string imageDigest = null) => this.ScalarAsync<int>(
                "INSERT INTO BuildContainers (Build_Id, Repository_Name, ContainerSource_Name, Tag_Name, Image_Digest)"
                + " VALUES (@buildId, @repositoryName, @containerSourceName, @tagName, @imageDigest) RETURNING Container_Id",
                new { repositoryName, containerSourceName, tagName, buildId, imageDigest });

            /// <summary>The containers attached to the build, in the order attached.</summary>
            public List<Containers_Extended> Containers_GetContainers(int buildId) => this.Query<Containers_Extended>(ContainersSql + " WHERE c.Build_Id = @buildId ORDER BY c.Container_Id", new { buildId });
            /// <summary>
            /// Reuses the shared select, so the result carries the same derived application id as
            /// the list query.
            /// </summary>
            public Task<Containers_Extended> Containers_GetContainerAsync(int containerId) => this.QueryFirstAsync<Containers_Extended>(ContainersSql + " WHERE c.Container_Id = @containerId", new { containerId });
            /// <summary>
            /// The YNIndicator is converted to bool so that the parameter binds as a boolean value
            /// rather than as the indicator type.
            /// </summary>
            public Task Containers_SetActiveAsync(int containerId, YNIndicator active) => this.ExecuteAsync("UPDATE BuildContainers SET Active_Indicator = @active WHERE Container_Id = @containerId", new { containerId, active = (bool)active });
            /// <summary>
            /// Removes only the BuildContainers row; the build itself is left in place.
            /// </summary>
            public Task Containers_DeleteContainerAsync(int containerId) => this.ExecuteAsync("DELETE FROM BuildContainers WHERE Container_Id = @containerId", new { containerId });
        }
    }
}
