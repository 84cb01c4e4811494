/*
 * Exercises rules of the web page framework by requesting real pages of the application. One test
 * goes through an in-process web server over HTTP, and the rest use WebPageTestHelper's Get, Post
 * and PostBack calls. Each test asserts on a page's status, body or text, or on database rows the
 * page should have changed. The constructor resets the admin password and drops the cached
 * configuration, web user, licensing and application data, so a page reads the database as it
 * stands. Tests make their own builds, environments, applications or users, most with a random
 * suffix, so their rows are new.
 */
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Licensing;
using Privobex.BuildMaster.Web.Security;
using Privobex.Consolation;
using Privobex.Serialization;
using Privobex.BuildMaster.Windows.ServiceApplication;
using Privobex.Web.Server;
using Xunit;

namespace Privobex.BuildMaster.Tests
{
    /// <summary>The page framework's rules that the pages rely on, tried through the pages that rely on them.</summary>
    [Collection("Database")]
    public sealed class PageFrameworkTests
    {
        public PageFrameworkTests(TestDatabase database)
        {
            ConsoleApplication.Run(typeof(Program), new[] { "resetadminpassword" });
            // The caches are dropped after the reset, so the next page load reads the rows the
            // reset has just written.
            BuildMasterConfig.InvalidateCache();
            WebUserContext.InvalidateCache();
            LicensingInformation.InvalidateCache();
            ApplicationCache.Invalidate();
        }

        [Fact]
        public void PostedMarkup_IsTakenAsText()
        {
            // The web application's own Web.config decides this, so it is tried in the application's domain over out/web.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            // Binding to port 0 makes the operating system pick a free loopback port; the port is
            // read and released so the web server can take it.
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // Serves the built web folder at the site root, so the web application's own
            // configuration is the one in force.
            var config = new WebServerConfiguration { VirtualPath = "/", PhysicalPath = WebPageTestHelper.FindWebFolder() };
            config.Prefixes.Add(WebServerConfiguration.WebServerPrefix.Parse($"http://localhost:{port}/"));
            using (var server = IntegratedServer.Create(config))
            using (var client = new WebClient())
            {
                server.Start();
                // Markup in both login fields, with __postback naming the login button, must be
                // taken as plain text. The page then answers with its ordinary failed-login
                // message rather than an error.
                var form = new NameValueCollection { ["login-user"] = "<b>x</b>", ["login-password"] = "<config a=\"1\"/>", ["__postback"] = "login-button" };
                var page = Encoding.UTF8.GetString(client.UploadValues($"http://localhost:{port}/log-in", form));

                Assert.Contains("Your login attempt was not successful.", page);
            }
        }

        [Fact]
        public void LinkMadeFromAnAddress_GetsTheContentAddedAfter()
        {
            var response = WebPageTestHelper.Get("/rafts");

            // The anchor built from an address must carry the RaftId href and also the "browse"
            // text added to it afterwards.
            Assert.Matches("<a href=\"/rafts/items\\?RaftId=[0-9]+\">browse</a>", response.Body);
        }

        [Fact]
        public void HeaderRow_IsATableRow()
        {
            // CreateBuild returns a new build's id; the slim row supplies its application id and
            // release number for the page addresses.
            var build = DB.Builds_GetBuildSlimById(BuildModelTests.CreateBuild());

            var response = WebPageTestHelper.Get("/applications/" + build.Application_Id + "/releases/resequence");

            // The resequence page must load and list the build's release number.
            Assert.Equal(200, response.StatusCode);
            Assert.Contains(build.Release_Number, response.Text);
        }

        [Fact]
        public void MissingAttribute_ReadsAsNull()
        {
            var build = DB.Builds_GetBuildSlimById(BuildModelTests.CreateBuild());

            // Only a 200 answer is checked, from both the build page and the promote page, the
            // latter for a stage named Integration.
            var page = WebPageTestHelper.Get("/applications/" + build.Application_Id + "/builds/build?buildId=" + build.Build_Id);
            var promote = WebPageTestHelper.Get("/builds/promote?buildId=" + build.Build_Id + "&stageName=Integration");

            Assert.Equal(200, page.StatusCode);
            Assert.Equal(200, promote.StatusCode);
        }

        [Fact]
        public void ValueSetBeforeItsOptions_SelectsTheOptionAddedAfter()
        {
            int environmentId = DB.Environments_CreateOrUpdateEnvironment("Env" + System.Guid.NewGuid().ToString("N").Substring(0, 8), null, null, null, null).Value;
            var connection = new Privobex.Extensions.DatabaseConnections.PostgreSqlDatabaseConnection { ConnectionString = "Host=localhost" };
            // The connection is saved with the new environment's id. The edit page must mark that
            // environment's option as selected, even though the options are added after the value
            // is set.
            int connectionId = DB.DatabaseConnections_CreateOrUpdateConnection("Connection " + environmentId, null, connection.SerializeToPersistedObjectXml(), null, null, environmentId, false, null);

            var page = WebPageTestHelper.Get("/databases/edit-provider?ProviderId=" + connectionId);

            Assert.Contains("<option value=\"" + environmentId + "\" selected=\"selected\">", page.Body);
        }

        [Fact]
        public void PostedValue_IsSeenByTheCodeThatMakesThePage()
        {
            var build = DB.Builds_GetBuildSlimById(BuildModelTests.CreateBuild());
            int sourceId = DB.IssueSources_CreateOrUpdateIssueSource("Global " + build.Application_Id, null, null, "<none/>");
            var url = "/administration/issue-sources/pull?IssueSourceId=" + sourceId;
            // Reads the name of the first select on the pull page, so the post below can use it
            // both as a field and as the postback source.
            var applications = Regex.Match(WebPageTestHelper.Get(url).Body, "<select name=\"(\\w+)\"").Groups[1].Value;

            // With __postback naming the select, the post acts as a change of that select. The
            // page must then list the chosen application's releases, here including the build's
            // release.
            var response = WebPageTestHelper.Post(url, new[] { WebPageTestHelper.Value(applications, build.Application_Id.ToString()), WebPageTestHelper.Value("__postback", applications) });

            Assert.Contains("value=\"" + build.Release_Number + "\">", response.Body);
        }

        [Fact]
        public void InputNotShown_KeepsItsValueAndIsNotValidated()
        {
            var name = "user" + System.Guid.NewGuid().ToString("N").Substring(0, 8);
            // The user starts with the display name "Old Name".
            DB.Users_CreateOrUpdateUser(name, "Old Name", null, "<groups />", false);

            // The second field is posted empty. The save must still store "New Name", so the empty
            // input is neither validated nor allowed to block the change.
            WebPageTestHelper.PostBack("/administration/security/built-in/create-user?username=" + name, "Save Changes", "Admin", "", "New Name");

            Assert.Equal("New Name", DB.Users_GetUser(name).Users.Single().Display_Name);
        }

        [Fact]
        public void AjaxMethodLinkedTo_RunsOnGetAndRedirects()
        {
            var build = DB.Builds_GetBuildSlimById(BuildModelTests.CreateBuild());
            int scriptId = DB.DatabaseChangeScripts_CreateOrUpdateChangeScript(build.Application_Id, build.Release_Number, null, "Script", "SELECT 1", true, null, null);
            var page = WebPageTestHelper.Get("/applications/" + build.Application_Id + "/change-scripts/script?scriptId=" + scriptId);
            // The href is HTML-decoded because characters such as & are encoded in the page's
            // markup.
            var deleteUrl = System.Web.HttpUtility.HtmlDecode(Regex.Match(page.Body, "<a [^>]*href=\"([^\"]+)\"[^>]*>Delete Script</a>").Groups[1].Value);

            var response = WebPageTestHelper.Get(deleteUrl);

            // A plain GET of the Delete Script link must run the delete and answer with a 302
            // redirect; afterwards the script row must be gone.
            Assert.Equal(302, response.StatusCode);
            Assert.Null(DB.DatabaseChangeScripts_GetChangeScript(scriptId));
        }

        [Fact]
        public void AjaxArgumentLeftEmpty_IsNull()
        {
            var page = WebPageTestHelper.Get("/administration/security/privileges/view-effective?directoryId=1");
            // The ajax endpoint's address is read from the JSON the page embeds.
            var ajaxUrl = Regex.Match(page.Body, "\"ajaxUrl\":\"([^\"]+)\"").Groups[1].Value;

            // The application, environment and feed ids are posted empty. A 200 answer whose body
            // starts a JSON array shows that the call ran.
            var response = WebPageTestHelper.Post(ajaxUrl, new[] { WebPageTestHelper.Value("directoryId", "1"), WebPageTestHelper.Value("userName", "Admin"), WebPageTestHelper.Value("applicationId", ""), WebPageTestHelper.Value("environmentId", ""), WebPageTestHelper.Value("feedId", "") });

            Assert.Equal(200, response.StatusCode);
            Assert.StartsWith("[", response.Body);
        }

        [Fact]
        public void ArrayQueryArgument_IsBuiltAndReadAsItsItems()
        {
            int applicationId = DB.Applications_CreateApplication("Array Test " + System.Guid.NewGuid().ToString("N").Substring(0, 8), null, null, null, "Admin", null, "Admin", null, null, null, null, null).Value;
            int fileId = DB.ConfigurationFiles_CreateConfigurationFile(applicationId, null, "web.config", "web.config", null).Value;
            // BuildUrl is reached by reflection from the web assembly and given the file id and
            // two environment names. The page must then read these back as two separate list
            // items.
            var url = (string)WebPageTestHelper.WebAssembly.GetType(WebPageTestHelper.WebAssemblyName + ".Pages.ConfigFiles.SaveConfigurationFilePage").GetMethod("BuildUrl").Invoke(null, new object[] { fileId, new[] { "Integration", "Production" } });

            var page = WebPageTestHelper.Get(url);

            Assert.Contains("<li>Integration ", page.Body);
            Assert.Contains("<li>Production ", page.Body);
        }

        [Fact]
        public void CloseModalWindowWithArgs_HandsTheArgumentsToTheOpenersScript()
        {
            int applicationId = DB.Applications_CreateApplication("Modal Test " + System.Guid.NewGuid().ToString("N").Substring(0, 8), null, null, null, "Admin", null, "Admin", null, null, null, null, null).Value;
            int fileId = DB.ConfigurationFiles_CreateConfigurationFile(applicationId, null, "web.config", "web.config", null).Value;

            // The notes are posted containing markup.
            var response = WebPageTestHelper.PostBack("/applications/configuration-files/edit/save?configurationFileId=" + fileId, "Save", "Admin", "<b>notes</b>");

            Assert.Contains("PrivobexWeb.closeModal(null, true, {\"VersionNotes\":\"\\u003cb\\u003enotes\\u003c/b\\u003e\",\"Releases\":\"\"});", response.Body);
        }

        [Fact]
        public void SignedInUser_StaysAcrossAwaits()
        {
            // The log page of a manual execution must answer 200; that is the whole check.
            int executionId = DB.Executions_CreateManualExecution("User Test", "<none/>", false).Value;

            var response = WebPageTestHelper.Get("/executions/logs?executionId=" + executionId);

            Assert.Equal(200, response.StatusCode);
        }
    }
}
