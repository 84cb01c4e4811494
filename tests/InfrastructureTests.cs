using System;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Windows.ServiceApplication;
using Privobex.Consolation;
using Xunit;

namespace Privobex.BuildMaster.Tests
{
    /// <summary>Infrastructure (J42, J45): the editors of an environment's servers and a role's servers.</summary>
    [Collection("Database")]
    public sealed class InfrastructureTests
    {
        public InfrastructureTests(TestDatabase database)
        {
            ConsoleApplication.Run(typeof(Program), new[] { "resetadminpassword" });
            WebUserContext.InvalidateCache();
        }

        [Fact]
        public void ServerEditors_Save_KeepAnInactiveMemberServer()
        {
            var suffix = Guid.NewGuid().ToString("N").Substring(0, 8);
            int environmentId = DB.Environments_CreateOrUpdateEnvironment("Env" + suffix, null, null, null, null).Value;
            int roleId = DB.ServerRoles_CreateOrUpdateServerRole("Role" + suffix).Value;
            DB.Servers_CreateOrUpdateServer("Active" + suffix, environmentIds: environmentId.ToString(), serverRoleIds: roleId.ToString());
            int serverId = DB.Servers_CreateOrUpdateServer("Inactive" + suffix, activeIndicator: false, environmentIds: environmentId.ToString(), serverRoleIds: roleId.ToString()).Value;

            WebPageTestHelper.PostBack("/administration/environments/environment-servers?EnvironmentId=" + environmentId, "Save");
            WebPageTestHelper.PostBack("/administration/server-roles/edit?ServerRoleId=" + roleId, "Save Server Role");

            var server = DB.Servers_GetServer(serverId);
            Assert.Contains(server.Environments_Extended, e => e.Environment_Id == environmentId);
            Assert.Contains(server.ServerRoles_Extended, r => r.ServerRole_Id == roleId);
        }
    }
}
