/*
 * Checks application and release features end to end. Pages are fetched and posted as "Admin"
 * through WebPageTestHelper, rows are written through the DB data layer, and the clone test hands
 * its execution to the dispatcher loop in DeploymentTests. Every application comes from
 * CreateApplication with this instance's suffix in its name, so tests that share the "Database"
 * collection's database do not collide. Tests that write applications clear ApplicationCache, so
 * later lookups see the new rows.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.ApiKeys;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Licensing;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Windows.ServiceApplication;
using Privobex.Consolation;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Serialization;
using Xunit;

namespace Privobex.BuildMaster.Tests
{
    /// <summary>Applications and releases: cloning with its progress page, release templates, releases' names and status.</summary>
    [Collection("Database")]
    public sealed class ApplicationReleaseTests
    {
        /// <summary>
        /// Eight hex characters of a new GUID. xUnit makes a new class instance for each test, so
        /// each test names its applications with a different suffix.
        /// </summary>
        private readonly string suffix = Guid.NewGuid().ToString("N").Substring(0, 8);

        public ApplicationReleaseTests(TestDatabase database)
        {
            // Runs the service program's resetadminpassword command in this process. The caches
            // cleared next may still hold configuration, the user context or licensing data from
            // before.
            ConsoleApplication.Run(typeof(Program), new[] { "resetadminpassword" });
            BuildMasterConfig.InvalidateCache();
            WebUserContext.InvalidateCache();
            LicensingInformation.InvalidateCache();
        }

        [Fact]
        public async Task CloneApplication_ShowsItsProgressToTheEnd()
        {
            int sourceId = this.CreateApplication("Source");

            var cloned = WebPageTestHelper.PostBack("/administration/applications/clone", "Clone Application", "Admin", sourceId.ToString(), "Clone " + this.suffix);
            // Takes the digits after the first ExecutionId= in the response. With no match the
            // value is empty, and int.Parse below throws and fails the test.
            var executionId = Regex.Match(cloned.Body, "ExecutionId=(\\d+)").Groups[1].Value;
            var progressUrl = "/executions/execution-in-progress?ExecutionId=" + executionId;
            Assert.Equal(200, WebPageTestHelper.Get(progressUrl).StatusCode);

            // The clone runs only when the dispatcher picks it up, so the progress page above was
            // checked while it was still pending.
            await DeploymentTests.RunDispatcherAsync(int.Parse(executionId));

            var ended = WebPageTestHelper.Get(progressUrl);
            Assert.Contains("\"ExecutionsEnded\":true", ended.Body);
            ApplicationCache.Invalidate();
            Assert.NotNull(ApplicationCache.GetApplication("Clone " + this.suffix));
        }

        [Fact]
        public void CreateNewApplication_FetchesNoIconFromOutsideTheTemplatesSource()
        {
            var port = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            port.Start();
            var iconUrl = "http://localhost:" + ((System.Net.IPEndPoint)port.LocalEndpoint).Port + "/icon.png";
            port.Stop();
            using (var server = new System.Net.HttpListener { Prefixes = { iconUrl.Replace("icon.png", "") } })
            {
                server.Start();
                // The continuation writes three bytes only after a request arrives. So served
                // stays incomplete unless something requested the icon URL from this server.
                var served = server.GetContextAsync().ContinueWith(t => { t.Result.Response.OutputStream.Write(new byte[] { 1, 2, 3 }, 0, 3); t.Result.Response.Close(); });

                var icon = WebPageTestHelper.Get(WebPageTestHelper.Ajax("Pages.Applications.CreateNewApplicationPage", "DownloadPackageIcon") + "?iconUrl=" + System.Web.HttpUtility.UrlEncode(iconUrl));

                // The handler must answer 404, and the local server must have served no request.
                Assert.Equal((404, false), (icon.StatusCode, served.IsCompleted));
            }
        }

        [Fact]
        public void ApplicationRenamedInItsSettings_ShowsItsNewNameAtOnce()
        {
            int appId = this.CreateApplication("Old Name");

            WebPageTestHelper.PostBack("/applications/" + appId + "/settings", "Save Basic Settings", "Admin", "New Name " + this.suffix);

            Assert.Contains("New Name " + this.suffix, WebPageTestHelper.Get("/applications/" + appId + "/overview").Body);
        }

        [Fact]
        public async Task ArtifactsDisabledForAnApplication_AreNotStored()
        {
            int appId = this.CreateApplication("No Artifacts");
            int buildId = DB.Context.Default.Builds_CreateBuild(appId, null, "1", null);
            // Fills the application cache while artifacts are still allowed, so the cache holds
            // the application as it was before the setting is saved.
            ApplicationCache.GetApplications();

            WebPageTestHelper.PostBack("/administration/artifacts/application-configuration?ApplicationId=" + appId, "Save Changes", "Admin", "unincluse");

            var context = new SimpleBuildMasterContext(applicationId: appId, buildId: buildId);
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => Artifact.CreateArtifactAsync(context, "app", 0));
            Assert.Equal("Artifacts are disabled for this application.", refused.Message);
        }

        [Fact]
        public async Task SelectReleaseTemplate_TwoTemplatesWithoutADefault_AreListedToPick()
        {
            int appId = this.CreateApplication("Two Templates");
            foreach (var name in new[] { "First", "Second" })
                await RaftItems.WriteItemAsync(RaftItemType.ReleaseTemplate, appId, name, new ReleaseTemplate { Name = name, Pipeline = "Standard" }.ToJson());

            var page = WebPageTestHelper.Get("/releases/select-template?ApplicationId=" + appId);

            Assert.Equal(200, page.StatusCode);
            Assert.Contains("<span class=\"title\">Second</span>", page.Body);
            // Captures the create link whose title is First and HTML-decodes it, because an href
            // in the markup carries &amp; for &. Then it checks that the link opens.
            var create = Regex.Match(page.Body, "href=\"(/releases/create[^\"]*)\"><span class=\"title\">First</span>").Groups[1].Value;
            Assert.Equal(200, WebPageTestHelper.Get(System.Web.HttpUtility.HtmlDecode(create)).StatusCode);
        }

        [Fact]
        public void ReleaseApi_StatusFilterInAnyCase()
        {
            int appId = this.CreateApplication("Api");
            DB.Releases_CreateOrUpdateRelease(appId, "2.0", null);
            DB.ApiKeys_CreateOrUpdateApiKey("releases" + this.suffix, null, Persistence.SerializeToPersistedObjectXml(new ApiKey { AllowReleaseAndPackageDeploymentApi = true }));
            // Runs the key handler's static Initialize by reflection before the first API request
            // is made.
            WebPageTestHelper.WebAssembly.GetType(WebPageTestHelper.WebAssemblyName + ".SimpleHandlers.Api.BuildMasterApiKeySecuredHandler", true).GetMethod("Initialize").Invoke(null, null);

            // The status filter is given in lower case and must still match the release.
            var releases = WebPageTestHelper.Get("/api/releases?status=active&applicationId=" + appId + "&key=releases" + this.suffix, null);

            Assert.Contains("\"number\":\"2.0\"", releases.Body);
        }

        [Fact]
        public void UnnamedRelease_ShowsItsNumberOnIssuesAndChangeScripts()
        {
            int appId = this.CreateApplication("Unnamed");
            DB.Releases_CreateOrUpdateRelease(appId, "3.1", null);
            DB.Issues_CreateIssue(appId, "3.1", "Bug", "An issue", null, false);
            DB.DatabaseChangeScripts_CreateOrUpdateChangeScript(appId, "3.1", null, "First.sql", "SELECT 1", true, null, null);

            // The issues table must show the release number 3.1 right after the issue link #1.
            Assert.Contains(">#1</a></td><td>3.1</td>", WebPageTestHelper.Get("/applications/" + appId + "/issues").Body);
            var export = WebPageTestHelper.Get("/applications/" + appId + "/change-scripts/export");
            Assert.Equal(200, export.StatusCode);
            Assert.Contains("0001. 3.1/First.sql", export.Body);
        }

        [Fact]
        public void CreateDeployable_LeavesTheSystemVariables()
        {
            int appId = this.CreateApplication("Deployable");
            DB.Variables_CreateOrUpdateVariable("System" + this.suffix, "S", PrivobexLib.UTF8Encoding.GetBytes("kept"));

            WebPageTestHelper.PostBack("/deployables/edit?ApplicationId=" + appId, "Save Deployable", "Admin", "Web");

            Assert.Equal("Web", Assert.Single(DB.Applications_GetDeployables(applicationId: appId)).Deployable_Name);
            Assert.Contains(DB.Variables_GetVariablesForScope(), v => v.Variable_Name == "System" + this.suffix);
        }

        [Fact]
        public void EditDeployable_SavedUnchanged_KeepsAVariableWhoseValueHoldsAnEqualsSign()
        {
            int appId = this.CreateApplication("Deployable");
            int deployableId = DB.Applications_CreateOrUpdateDeployable(appId, "Web", null);
            // The value contains = and ;. Saving the deployable without changes must keep its
            // bytes exactly.
            DB.Variables_CreateOrUpdateVariable("Connection", "S", PrivobexLib.UTF8Encoding.GetBytes("Host=db;Port=5432"), deployableId: deployableId);

            WebPageTestHelper.PostBack($"/deployables/edit?ApplicationId={appId}&DeployableId={deployableId}", "Save Deployable");

            var variable = Assert.Single(DB.Variables_GetVariablesForScope(deployableId: deployableId));
            Assert.Equal("Host=db;Port=5432", PrivobexLib.UTF8Encoding.GetString(variable.Variable_Value));
        }

        [Fact]
        public void ReleaseNotes_AddAndEditLinksShowTheirText()
        {
            int appId = this.CreateApplication("Notes");
            DB.Releases_CreateOrUpdateRelease(appId, "1.0", null);
            int releaseId = DB.Releases_GetReleaseSlim(appId, "1.0").Release_Id;
            DB.Releases_CreateOrUpdateReleaseNote(releaseId, "A note", null, null);

            var page = WebPageTestHelper.Get("/applications/" + appId + "/releases/release?ReleaseId=" + releaseId).Body;
            // The add link carries only the ReleaseId. The note's own link adds SequenceNumber=1,
            // written as &amp; in the markup. [^>]* skips any other attributes in the tag.
            Assert.Matches($"href=\"/releases/edit-note\\?ReleaseId={releaseId}\"[^>]*>add</a>", page);
            Assert.Matches($"href=\"/releases/edit-note\\?ReleaseId={releaseId}&amp;SequenceNumber=1\"[^>]*>#1</a>", page);
        }

        private int CreateApplication(string name, int? groupId = null)
        {
            // .Value throws if the create call returns no id. The cache is cleared so pages and
            // lookups see the new application.
            int id = DB.Applications_CreateApplication(name + " " + this.suffix, null, null, groupId, "Admin", null, "Admin", null, null, null, null, null).Value;
            ApplicationCache.Invalidate();
            return id;
        }
    }
}
