/*
 * Base for pages about one server role, identified by the required ServerRoleId query argument.
 * The role and its environment links are loaded lazily, so each query runs at most once per page
 * and only when it is used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ServerRoles
{
    internal abstract class ServerRolePageBase : BuildMasterSimplePage
    {
        private readonly Lazy<ServerRoles_Extended> getServerRole;
        private readonly Lazy<IList<ServerRolesEnvironments_Merged>> getServerRoleEnvironments;
        public ServerRolePageBase()
        {
            // The lambdas read ServerRoleId when first accessed, not in the constructor, so they
            // use the bound query value.
            this.getServerRole = new Lazy<ServerRoles_Extended>(() => DB.ServerRoles_GetServerRole(this.ServerRoleId));
            this.getServerRoleEnvironments = new Lazy<IList<ServerRolesEnvironments_Merged>>(() => DB.ServerRoles_GetServerRolesEnvironments(ServerRoleId: this.ServerRoleId));
        }

        [QueryStringArgument]
        public int ServerRoleId { get; set; }

        public ServerRoles_Extended ServerRole => this.getServerRole.Value;
        public IEnumerable<int> EnvironmentIds => this.getServerRoleEnvironments.Value.Select(e => e.Environment_Id);
    }
}
