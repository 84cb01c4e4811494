/*
 * Checks against the shared test database that saving an environment's server editor and a server
 * role's editor keeps an inactive server in both. It also checks that a saved
 * username-and-password credential is stored without its plain password, yet is shown again on its
 * edit and view pages. Each test first resets the admin password through the service program's
 * console command and drops the cached web user, so the page posts made afterwards start from that
 * reset state.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Windows.ServiceApplication;
using Privobex.Consolation;
using Privobex.Extensions.Credentials;
using Xunit;

namespace Privobex.BuildMaster.Tests
{
    /// <summary>Infrastructure: the editors of an environment's servers and a role's servers; secure credentials.</summary>
    [Collection("Database")]
    public sealed class InfrastructureTests
    {
        public InfrastructureTests(TestDatabase database)
        {
            // xUnit builds a new instance for every test, so this reset runs before each test in
            // the class.
            ConsoleApplication.Run(typeof(Program), new[] { "resetadminpassword" });
            WebUserContext.InvalidateCache();
        }

        [Fact]
        public void ServerEditors_Save_KeepAnInactiveMemberServer()
        {
            // The eight-character random suffix keeps the environment, role and server names new
            // on every run against the same database.
            var suffix = Guid.NewGuid().ToString("N").Substring(0, 8);
            int environmentId = DB.Environments_CreateOrUpdateEnvironment("Env" + suffix, null, null, null, null).Value;
            int roleId = DB.ServerRoles_CreateOrUpdateServerRole("Role" + suffix).Value;
            DB.Servers_CreateOrUpdateServer("Active" + suffix, environmentIds: environmentId.ToString(), serverRoleIds: roleId.ToString());
            // Both servers belong to the new environment and role. Only the inactive one is read
            // back below, to show that neither save dropped it from its environment or role.
            int serverId = DB.Servers_CreateOrUpdateServer("Inactive" + suffix, activeIndicator: false, environmentIds: environmentId.ToString(), serverRoleIds: roleId.ToString()).Value;

            WebPageTestHelper.PostBack("/administration/environments/environment-servers?EnvironmentId=" + environmentId, "Save");
            WebPageTestHelper.PostBack("/administration/server-roles/edit?ServerRoleId=" + roleId, "Save Server Role");

            var server = DB.Servers_GetServer(serverId);
            Assert.Contains(server.Environments_Extended, e => e.Environment_Id == environmentId);
            Assert.Contains(server.ServerRoles_Extended, r => r.ServerRole_Id == roleId);
        }

        [Fact]
        public void SecureCredentials_SavedPassword_IsStoredEncryptedAndReadBack()
        {
            var name = "Cred" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var url = "/secure-credentials/edit?Type=" + Uri.EscapeDataString(typeof(UsernamePasswordCredentials).AssemblyQualifiedName);
            // The credential type is named by its assembly-qualified name, escaped for the query
            // string, so the edit page builds the form for that type.
            WebPageTestHelper.PostBack(url, "Save Credential", "Admin", name, "deployer", "S3cret-pw", "For the feed");

            var row = DB.Credentials_GetCredentials().Single(c => c.Credential_Name == name);
            // The stored configuration must not hold the password as plain text, while the view
            // page checked below must still show it.
            Assert.DoesNotContain("S3cret-pw", row.Configuration_Xml);
            // The fourth input of the edit page must hold the description that was posted above.
            Assert.Equal("For the feed", WebPageTestHelper.Get("/secure-credentials/edit?CredentialId=" + row.Credential_Id).Inputs.ElementAt(3).Value);
            Assert.Contains("S3cret-pw", WebPageTestHelper.Get("/secure-credentials/view?CredentialId=" + row.Credential_Id).Text);
        }
    }
}
