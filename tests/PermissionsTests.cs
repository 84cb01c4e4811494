/*
 * Checks how privileges are scoped. Each test creates applications, a group and users, each user
 * holding one role with one task, then asks whether pages open for them. MayOpen repeats the HTTP
 * module's check by invoking the web assembly's non-public ValidateSecuredTasks through
 * reflection. Full renders and posts go through WebPageTestHelper, which signs in as Admin unless
 * a user is named. The constructor runs before every test: it resets the Admin account, clears the
 * configuration and licensing caches and initializes the API key handlers.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web;
using Privobex.BuildMaster.ApiKeys;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Licensing;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Windows.ServiceApplication;
using Privobex.Consolation;
using Privobex.Security;
using Privobex.Serialization;
using Xunit;

namespace Privobex.BuildMaster.Tests
{
    /// <summary>Privileges scoped to an application or an application group, and the secured tasks the security pages edit.</summary>
    [Collection("Database")]
    public sealed class PermissionsTests
    {
        /// <summary>
        /// Looked up once through reflection because the method is private and static. GetType is
        /// called with throwOnError true, so a missing module type fails as soon as the class is
        /// first used.
        /// </summary>
        private static readonly MethodInfo validateSecuredTasks = WebPageTestHelper.WebAssembly
            .GetType(WebPageTestHelper.WebAssemblyName + ".BuildMasterHttpModule", true)
            .GetMethod("ValidateSecuredTasks", BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>
        /// Eight hex characters of a new GUID, appended to names so that rows made by different
        /// tests in the shared database do not collide.
        /// </summary>
        private readonly string suffix = Guid.NewGuid().ToString("N").Substring(0, 8);

        public PermissionsTests(TestDatabase database)
        {
            // Runs the service program's resetadminpassword command, so the Admin user that
            // requests default to exists in the test database.
            ConsoleApplication.Run(typeof(Program), new[] { "resetadminpassword" });
            // The caches are cleared after the reset, so configuration and licensing are read
            // again rather than served from earlier values.
            BuildMasterConfig.InvalidateCache();
            LicensingInformation.InvalidateCache();
            // what the HTTP module does on the first request: the API handlers find the keys
            WebPageTestHelper.WebAssembly.GetType(WebPageTestHelper.WebAssemblyName + ".SimpleHandlers.Api.BuildMasterApiKeySecuredHandler", true)
                .GetMethod("Initialize").Invoke(null, null);
        }

        [Fact]
        public void ApplicationAndGroupGrants_OpenTheirApplicationsOnly()
        {
            int groupId = DB.ApplicationGroups_CreateOrUpdateApplicationGroup(null, "Group " + this.suffix, null, null);
            int inGroup = DB.Applications_CreateApplication("In Group " + this.suffix, null, null, groupId, "Admin", null, "Admin", null, null, null, null, null).Value;
            int other = DB.Applications_CreateApplication("Other " + this.suffix, null, null, null, "Admin", null, "Admin", null, null, null, null, null).Value;
            // bob is granted on the ungrouped application only and alice on the group only, so
            // each grant must open its own scope and not the other.
            string bob = CreateUser("bob", groupId: null, applicationId: other);
            string alice = CreateUser("alice", groupId, applicationId: null);

            Assert.True(MayOpenOverview(bob, other));
            Assert.False(MayOpenOverview(bob, inGroup));
            Assert.True(MayOpenOverview(alice, inGroup));
            Assert.False(MayOpenOverview(alice, other));
            // Besides passing the module's check, the overview must also render completely for
            // bob.
            Assert.Equal(200, WebPageTestHelper.Get("/applications/" + other + "/overview", bob).StatusCode);

            // the release page's issue list answers the application's viewers alone
            DB.Releases_CreateOrUpdateRelease(inGroup, "1.0", null);
            // bob may view other but not inGroup, so the issue list for inGroup's release must
            // throw instead of answering.
            Assert.Throws<SecuredTaskDeniedException>(() => WebPageTestHelper.Get(WebPageTestHelper.Ajax("Controls.IssueSummary2", "ProcessRequestAsync") + "?ApplicationId=" + inGroup + "&ReleaseNumber=1.0", bob));

            // an inactive application's overview links its advanced settings for those who may change them
            DB.Applications_DeactivateApplication(other);
            // The cache is cleared after deactivating, so the overview sees the inactive state.
            ApplicationCache.Invalidate();
            // bob holds only ViewApplication, so the link is hidden from him, while the default
            // Admin request sees it.
            Assert.DoesNotContain("Advanced Settings", WebPageTestHelper.Get("/applications/" + other + "/overview", bob).Text);
            Assert.Contains("Advanced Settings", WebPageTestHelper.Get("/applications/" + other + "/overview").Text);
        }

        [Fact]
        public void Changes_AskForTheTaskThatMakesThem()
        {
            int buildId = BuildModelTests.CreateBuild();
            // The application is read back from the build, so the viewer's grant targets the
            // build's own application.
            int appId = DB.Builds_GetBuildSlimById(buildId).Application_Id.Value;
            string viewer = CreateUser("viewer", null, appId);

            // the server roles' delete dialog asks for the task that their editor asks for
            const string deleteRole = "/administration/server-roles/delete?ServerRoleId=1";
            // Both users are created with no group or application. ManageAdvancedGlobalVariables
            // must be refused and ManageInfrastructure allowed.
            Assert.False(MayOpen(CreateUser("variables", null, null, BuildMasterSecuredTask.ManageAdvancedGlobalVariables), deleteRole));
            Assert.True(MayOpen(CreateUser("infrastructure", null, null, BuildMasterSecuredTask.ManageInfrastructure), deleteRole));

            // the error pages restart the web application for an administrator
            foreach (var page in new[] { "UserNotFoundErrorPage", "UserDirectoryErrorPage" })
            {
                // RestartWeb on each error page is refused to the application viewer and allowed
                // to Admin.
                Assert.False(MayOpen(viewer, WebPageTestHelper.Ajax("Pages.Error." + page, "RestartWeb")));
                Assert.True(MayOpen("Admin", WebPageTestHelper.Ajax("Pages.Error." + page, "RestartWeb")));
            }

            // the default release template and an attached container are written by the application's managers
            Assert.Throws<SecuredTaskDeniedException>(() => WebPageTestHelper.Post(WebPageTestHelper.Ajax("Pages.ReleaseTemplates.ListReleaseTemplatesPage", "CreateDefaultTemplate"), new[] { WebPageTestHelper.Value("appId", appId.ToString()) }, viewer));
            Assert.Contains("To attach a container", WebPageTestHelper.Get("/builds/add-container?BuildId=" + buildId).Text);
            // The add-container page renders for both users, but only Admin's copy carries the
            // attach instructions.
            Assert.DoesNotContain("To attach a container", WebPageTestHelper.Get("/builds/add-container?BuildId=" + buildId, viewer).Text);
        }

        [Fact]
        public void StageEditor_OpensToAHolderOfAnyOfItsTasks()
        {
            // the page requires EditDeploymentPipelines | ApproveDeployments | ManageApplications
            const string url = "/pipelines/edit-stage?PipelineId=1%3A0%3A4%3ADeploy";
            Assert.True(MayOpen("Admin", url));
            // A holder of ManageApplications alone passes, so one of the page's tasks is enough;
            // the plain ViewApplication holder below is refused.
            Assert.True(MayOpen(CreateUser("manager", null, null, BuildMasterSecuredTask.ManageApplications), url));
            Assert.False(MayOpen(CreateUser("viewer", null, null), url));
        }

        [Fact]
        public void RoleEditor_CreatesARoleWithTwoTasks()
        {
            const string url = "/administration/security/customize-tasks/edit";
            var page = WebPageTestHelper.Get(url);
            // form[0], the first input the page writes, is taken as the role's name. The
            // checkboxes are located by their label text instead of a fixed name.
            var form = page.Inputs.ToList();
            form[0] = WebPageTestHelper.Value(form[0].Key, "Deployer " + this.suffix);
            form.Add(WebPageTestHelper.Value(CheckBoxName(page, "Configure BuildMaster"), "true"));
            form.Add(WebPageTestHelper.Value(CheckBoxName(page, "Deploy"), "true"));
            // __postback carries the Create Task button's id, which makes the post a click of that
            // button.
            form.Add(WebPageTestHelper.Value("__postback", page.GetButtonId("Create Task")));

            WebPageTestHelper.Post(url, form);

            var roles = DB.Security_GetRoles();
            int roleId = roles.Roles.Single(r => r.Role_Name == "Deployer " + this.suffix).Role_Id;
            // Both sequences are sorted, so the role must hold exactly these two task names and no
            // others.
            Assert.Equal(new[] { "Admin_ConfigureBuildMaster", "Builds_Deploy" }, roles.RoleTasks_Extended.Where(t => t.Role_Id == roleId).Select(t => t.Task_Name).OrderBy(n => n));
        }

        [Fact]
        public void ApiKeyWithoutImpersonation_IsLimitedByItsApiFlagsAlone()
        {
            var name = "Listed " + this.suffix;
            DB.Applications_CreateApplication(name, null, null, null, "Admin", null, "Admin", null, null, null, null, null);
            // nobody's only grant is scoped to application id -1.
            string nobody = CreateUser("nobody", null, -1);
            // The system key impersonates no one, so only its AllowApplicationManagementApi flag
            // limits it. The second key acts with nobody's privileges.
            DB.ApiKeys_CreateOrUpdateApiKey("system" + this.suffix, null, Persistence.SerializeToPersistedObjectXml(new ApiKey { AllowApplicationManagementApi = true }));
            DB.ApiKeys_CreateOrUpdateApiKey("nobody" + this.suffix, null, Persistence.SerializeToPersistedObjectXml(new ApiKey { AllowApplicationManagementApi = true, ImpersonateUser = nobody }));

            // A null user name makes the request anonymous, so only the key in the query string
            // authorizes it.
            var asSystem = WebPageTestHelper.Get("/api/applications/list?key=system" + this.suffix, null);
            var asNobody = WebPageTestHelper.Get("/api/applications/list?key=nobody" + this.suffix, null);

            // The body is the failure message, so an error response shows its reason.
            Assert.True(asSystem.StatusCode == 200, asSystem.Body);
            Assert.Contains("\"" + name + "\"", asSystem.Body);
            // The impersonated user gets an empty JSON array rather than a denial.
            Assert.Equal("[]", asNobody.Body);
        }

        /// <summary>
        /// Matches a checkbox followed directly by the label text and a closing label tag. With no
        /// match, Groups[1].Value is empty, so an empty name is posted.
        /// </summary>
        private static string CheckBoxName(WebPageResponse page, string label) =>
            Regex.Match(page.Body, "<input type=\"checkbox\" name=\"([^\"]+)\"[^>]*/> " + Regex.Escape(label) + "</label>").Groups[1].Value;

        /// <summary>A user of the built-in directory granted one task (the application overview's unless named) in one scope.</summary>
        internal static string CreateUser(string name, int? groupId, int? applicationId, BuildMasterSecuredTask task = BuildMasterSecuredTask.ViewApplication, int? environmentId = null)
        {
            // The random suffix lets several tests pass the same base name.
            name += Guid.NewGuid().ToString("N").Substring(0, 8);
            DB.Users_CreateOrUpdateUser(name, name, null, null, false);
            // The role's task list is the task's integer value written as text.
            int roleId = DB.Security_CreateOrUpdateRole(null, "Role " + name, null, ((int)task).ToString());
            // Grants the role to the user (U) in the web configuration's user directory, scoped by
            // groupId, applicationId and environmentId.
            DB.Security_AddPrivilege(null, BuildMasterConfig.Web.UserDirectoryId, name, "U", roleId, groupId, applicationId, environmentId, "G");
            // Both caches are cleared so the next check sees the new user and grant.
            WebUserContext.InvalidateCache();
            ApplicationCache.Invalidate();
            return name;
        }

        private static bool MayOpenOverview(string userName, int applicationId) => MayOpen(userName, "/applications/" + applicationId + "/overview");

        /// <summary>The check the HTTP module makes of the page's [SecuredTaskRequired] before it runs.</summary>
        private static bool MayOpen(string userName, string url)
        {
            // The handler is resolved as for a GET, so the page or AJAX method the URL maps to
            // decides the tasks required.
            var handler = WebPageTestHelper.GetHandler(url);
            var app = new HttpApplication();
            // The private context field is set to a request for the same URL before the check
            // reads it.
            typeof(HttpApplication).GetField("context", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(app, new HttpContext(new HttpRequest("", "http://localhost" + url, ""), new HttpResponse(TextWriter.Null)));
            WebUserContext.SetUser(WebUserContext.CurrentUserDirectory.TryGetUser(userName));
            try
            {
                // Reaching the return means the check threw no denial.
                validateSecuredTasks.Invoke(null, new object[] { app, handler });
                return true;
            }
            catch (TargetInvocationException ex) when (ex.InnerException is SecuredTaskDeniedException)
            {
                // Reflection wraps the denial in TargetInvocationException; any other exception
                // propagates and fails the test.
                return false;
            }
            finally
            {
                // The user is cleared even when the check throws, so it cannot carry over into
                // later requests.
                WebUserContext.SetUser(null);
            }
        }
    }
}
