/*
 * Exercises component types end to end: each test creates its data through DB or through pages
 * requested with WebPageTestHelper, lets the service's runners do the work, then checks the stored
 * executions, log entries and resulting rows. Executions are driven by RunExecutionsAsync, which
 * runs the execution dispatcher once per round and polls a lookup until the execution's run state
 * is C. CreateApplication gives a test a uniquely named application with release 1.0 and is also
 * used by other test classes. The extension tests point ExtensionsManager at a temporary folder
 * and reset it in a finally block.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using Npgsql;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.EventListeners;
using Privobex.BuildMaster.Licensing;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Windows.ServiceApplication;
using Privobex.BuildMaster.Windows.ServiceApplication.Issues;
using Privobex.Consolation;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensions.DatabaseConnections;
using Privobex.Extensions.SecureResources;
using Privobex.Serialization;
using Xunit;

namespace Privobex.BuildMaster.Tests
{
    /// <summary>
    /// The component types the pages list (event listeners, database connections, issue sources,
    /// package sources, extensions), used as the pages and the service's runners use them.
    /// </summary>
    [Collection("Database")]
    public sealed class ComponentTypeTests
    {
        public ComponentTypeTests(TestDatabase database)
        {
            // The admin password is reset and the configuration, user, licensing and application
            // caches are cleared, so a test sees what earlier tests wrote to the shared database.
            ConsoleApplication.Run(typeof(Program), new[] { "resetadminpassword" });
            BuildMasterConfig.InvalidateCache();
            WebUserContext.InvalidateCache();
            LicensingInformation.InvalidateCache();
            ApplicationCache.Invalidate();
        }

        [Fact]
        public async Task EventListener_PlanRunsWhenItsEventIsRecordedWithTheBuildItNames()
        {
            var (applicationId, releaseId) = CreateApplication("Events");
            // The build, numbered 1, is created in the new application's release 1.0 through a
            // DB.Context instance.
            int buildId = new DB.Context().Builds_CreateBuild(applicationId, releaseId, "1", null);

            // a "Run Plan" listener made through the edit page, active, waiting for BLDDEP
            var listenerUrl = "/event/listeners/edit?EventListenerType=" + HttpUtility.UrlEncode("Privobex.BuildMaster.Extensibility.EventListeners.PlanEventListener,Privobex.BuildMaster.Core");
            var page = WebPageTestHelper.Get(listenerUrl);
            var form = page.Inputs.ToList();
            // Inputs are addressed by their position on the edit page: the fourth gets the event
            // code and the fifth the plan. The plan logs $ApplicationId, $ReleaseId and $BuildId
            // so the test can see that the event filled them in.
            form[3] = WebPageTestHelper.Value(form[3].Key, "BLDDEP");
            form[4] = WebPageTestHelper.Value(form[4].Key, "Log-Information \"hello $ApplicationId $ReleaseId $BuildId\";");
            // The checkbox's generated name is read from the first checkbox on the page. A browser
            // leaves an unchecked box out of the post, so it is added here with the value true.
            form.Add(WebPageTestHelper.Value(Regex.Match(page.Body, "type=\"checkbox\" name=\"(\\w+)\"").Groups[1].Value, "true"));
            // The __postback value carries the Save button's id taken from the page, so the post
            // is handled as that button's click.
            form.Add(WebPageTestHelper.Value("__postback", page.GetButtonId("Save Event Listener")));
            WebPageTestHelper.Post(listenerUrl, form);

            // marking the build deployed records the event; the service's runners then run the plan
            WebPageTestHelper.PostBack("/builds/release-build?BuildId=" + buildId, "Deploy Build");
            // The stored code is trimmed before comparing, so trailing padding doesn't make the
            // match fail.
            Assert.Contains(DB.Events_GetEventOccurrences(applicationId), o => o.Event_Code.Trim() == "BLDDEP");
            // One pass of the event listener runner acts on the recorded event. The dispatcher
            // then runs the resulting execution, which is found as this application's execution
            // with mode E.
            await DeploymentTests.CreateRunner("EventListenerRunner").RunOnceAsync();
            var execution = await RunExecutionsAsync(() => DB.Executions_GetExecutions().FirstOrDefault(e => e.ExecutionMode_Code == "E" && e.Application_Id == applicationId));

            Assert.Equal("S", execution.ExecutionStatus_Code);
            // Log text is stored as UTF-8 bytes and decoded before matching a whole line. With
            // application 12, release 34 and build 56, the expected line is hello 12 34 56.
            Assert.Contains($"hello {applicationId} {releaseId} {buildId}", DB.Executions_GetLogEntries(execution.Execution_Id).Select(e => PrivobexLib.UTF8Encoding.GetString(e.LogEntry_Text)));
        }

        [Fact]
        public void EventListenerList_EditLinkOpensTheListenersDialog()
        {
            var listener = new PlanEventListener { EventCode = "BLDDEP", PlanText = "Log-Information \"edited\";" };
            // The listener is stored directly with its configuration serialized as
            // persisted-object XML, so this test only exercises the list page.
            int id = DB.EventListeners_CreateOrUpdateEventListener("Run Plan", Persistence.SerializeToPersistedObjectXml(listener), "Admin", true, "BLDDEP", string.Empty, string.Empty, string.Empty, "|||");

            // The pattern needs a closing quote right after the id, so that for id 5 it doesn't
            // match a link to EventListenerId=51.
            var link = Regex.Match(WebPageTestHelper.Get("/event/listeners").Body, "<a [^>]*EventListenerId=" + id + "\"[^>]*>").Value;

            // The edit link must open through the page script's openModal call instead of
            // navigating away.
            Assert.Contains("PrivobexWeb.openModal(this.href", link);
        }

        [Fact]
        public async Task EmailEventListener_PlanSendsThroughSmtp_AndLogsTheUnreachableServer()
        {
            var listener = new EmailEventListener { EventCode = "BLDDEP", EmailAddresses = new[] { "ops@example.com" } };
            // The SMTP host is set to an unresolvable name, so the send fails. The execution then
            // ends with status E and logs both the attempt and the connection error on port 25.
            BuildMasterConfig.Smtp.Host = "mail.invalid";
            // The plan text comes from the listener's GetPlanText and is queued as an
            // event-listener execution.
            int executionId = await DB.Executions_CreateEventListenerExecutionAsync(null, null, PrivobexLib.UTF8Encoding.GetBytes(listener.GetPlanText()));
            var execution = await RunExecutionsAsync(() => DB.Executions_GetExecution(executionId));

            Assert.Equal("E", execution.ExecutionStatus_Code);
            var log = DB.Executions_GetLogEntries(executionId).Select(e => PrivobexLib.UTF8Encoding.GetString(e.LogEntry_Text)).ToList();
            Assert.Contains("Sending email to ops@example.com...", log);
            Assert.Contains("Unable to send email: Unable to connect to the SMTP server mail.invalid:25.", log);
        }

        [Fact]
        public async Task ChangeScript_RunsAgainstThePostgreSqlDatabase_AndFailsWithTheDatabasesMessage()
        {
            var (applicationId, _) = CreateApplication("Databases");
            // A random table name keeps runs from colliding in the shared database; it is placed
            // directly into the SQL text.
            var table = "changescript_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The connection targets the test's own PostgreSQL database and is stored for the new
            // application, so scripts of that application can run against it.
            var connection = new PostgreSqlDatabaseConnection { ConnectionString = SharedConfig.ConnectionString };
            int connectionId = DB.DatabaseConnections_CreateOrUpdateConnection("Test DB " + table, null, connection.SerializeToPersistedObjectXml(), null, applicationId, null, false, null);

            // Each call stores a new, uniquely named script in release 1.0, creates an execution
            // of it against the connection (with the script id passed as a string), and waits
            // until the dispatcher completes it.
            async Task<Data.Tables.Executions_Extended> ExecuteAsync(string scriptText)
            {
                int scriptId = DB.DatabaseChangeScripts_CreateOrUpdateChangeScript(applicationId, "1.0", null, "Script " + Guid.NewGuid().ToString("N"), scriptText, true, null, null);
                int executionId = DB.DatabaseChangeScripts_CreateExecution(connectionId, scriptId.ToString(), null).Value;
                return await RunExecutionsAsync(() => DB.Executions_GetExecution(executionId));
            }

            var created = await ExecuteAsync($"CREATE TABLE {table} (id INT); INSERT INTO {table} VALUES (1);");
            Assert.Equal("S", created.ExecutionStatus_Code);
            using (var conn = new NpgsqlConnection(SharedConfig.ConnectionString))
            {
                conn.Open();
                // Npgsql returns count(*) as a long, hence 1L. A count of one shows that both
                // statements of the script ran.
                Assert.Equal(1L, new NpgsqlCommand($"SELECT count(*) FROM {table}", conn).ExecuteScalar());
            }

            var failed = await ExecuteAsync("SELECT * FROM no_such_table_here;");
            Assert.Equal("E", failed.ExecutionStatus_Code);
            // The failing script ends with status E, and its log carries PostgreSQL's own error
            // text about the missing relation.
            Assert.Contains(DB.Executions_GetLogEntries(failed.Execution_Id), e => PrivobexLib.UTF8Encoding.GetString(e.LogEntry_Text).Contains("relation \"no_such_table_here\" does not exist"));
        }

        [Fact]
        public async Task IssueSource_RefreshesForTheChosenRelease()
        {
            var (applicationId, releaseId) = CreateApplication("Issues");
            var name = "Tracker " + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The issue source is saved through the edit page for this application, with a unique
            // name so it can be found by name afterwards.
            WebPageTestHelper.PostBack("/administration/issue-sources/edit?IssueSourceType=" + HttpUtility.UrlEncode("Privobex.Extensions.IssueSources.IssueTrackerIssueSource,Privobex.Stubs") + "&ApplicationId=" + applicationId, "Save Issue Source", "Admin", name, "", "PROJ");
            var source = DB.IssueSources_GetIssueSources().Single(s => s.IssueSource_Name == name);

            var refreshUrl = "/administration/issue-sources/pull?IssueSourceId=" + source.IssueSource_Id;
            var page = WebPageTestHelper.Get(refreshUrl);
            // The release picker's generated name is read from the first select on the refresh
            // page, and release 1.0 is chosen by its number.
            var release = Regex.Match(page.Body, "<select name=\"(\\w+)\"");
            WebPageTestHelper.Post(refreshUrl, new[] { WebPageTestHelper.Value(release.Groups[1].Value, "1.0"), WebPageTestHelper.Value("__postback", page.GetButtonId("Refresh Issues")) });

            // The refresh queues a manual execution with mode M, and the newest one is taken to be
            // this refresh.
            var execution = await RunExecutionsAsync(() => DB.Executions_GetExecutions().Where(e => e.ExecutionMode_Code == "M").OrderByDescending(e => e.Execution_Id).First());
            // The execution's stored configuration is deserialized to check that release number
            // 1.0 was resolved to the release's id.
            var work = DB.Executions_GetManualExecution(execution.Execution_Id).ManualExecution_Configuration.DeserializeFromPersistedObjectXml<IssueSourceExecution>();
            Assert.Equal(releaseId, work.ReleaseId);
            Assert.Equal("S", execution.ExecutionStatus_Code);
            // A completed refresh records the pull date on the issue source.
            Assert.NotNull(DB.IssueSources_GetIssueSource(source.IssueSource_Id).Last_Pull_Date);
        }

        [Fact]
        public async Task Backup_IsWrittenToTheFolderFeed_AndRestoredFromIt()
        {
            // A new temp folder serves as the package feed, given to the package source as its
            // file URI.
            var feed = Path.Combine(Path.GetTempPath(), "feed-" + Guid.NewGuid().ToString("N"));
            int sourceId = DB.SecureResources_CreateOrUpdateSecureResource("Backups " + Path.GetFileName(feed), null, null, new UniversalPackageSource { FeedUrl = new Uri(feed).AbsoluteUri }.SerializeToPersistedObjectXml(), null, null);
            var (applicationId, _) = CreateApplication("Backup");
            var application = ApplicationCache.GetApplication(applicationId);
            // A script is committed to the application's raft and a variable is set below, so that
            // the restore can be checked for both.
            using (var raft = Factory.CreateApplicationRaft(applicationId))
            {
                await raft.WriteRaftItemAsync(RaftItemType.Script, "Hello", PrivobexLib.UTF8Encoding.GetBytes("Log-Information \"hello\";"));
                await raft.CommitAsync(null);
            }
            DB.Variables_CreateOrUpdateVariable("Greeting", null, PrivobexLib.UTF8Encoding.GetBytes("hi"), applicationId: applicationId);

            // The backup form gets the application name and the feed's secure-resource id. The
            // resulting execution must write exactly one .upack file into the folder.
            WebPageTestHelper.PostBack("/backup-application", "Backup Applications", "Admin", application.Application_Name, sourceId.ToString());
            var backup = await RunExecutionsAsync(() => DB.Executions_GetExecutions().Where(e => e.ExecutionMode_Code == "M").OrderByDescending(e => e.Execution_Id).First());
            Assert.Equal("S", backup.ExecutionStatus_Code);
            Assert.Single(Directory.GetFiles(feed, "*.upack"));

            var restorePage = WebPageTestHelper.Get("/restore-application");
            // The restore form's inputs have generated ctl names and are taken in page order. The
            // first gets the feed, the second the application name, and the fifth the conflict
            // choice, which is set to Rename.
            var names = Regex.Matches(restorePage.Body, "name=\"(ctl\\d+)\"").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
            WebPageTestHelper.Post("/restore-application", new[]
            {
                WebPageTestHelper.Value(names[0], sourceId.ToString()),
                WebPageTestHelper.Value(names[1], application.Application_Name),
                WebPageTestHelper.Value(names[4], "Rename"),
                WebPageTestHelper.Value("__postback", restorePage.GetButtonId("Restore"))
            });
            var restore = await RunExecutionsAsync(() => DB.Executions_GetExecutions().Where(e => e.ExecutionMode_Code == "M").OrderByDescending(e => e.Execution_Id).First());
            Assert.Equal("S", restore.ExecutionStatus_Code);

            ApplicationCache.Invalidate();
            // With Rename, the restored copy is named after the original plus " (2)", and the
            // original stays. The cache is cleared first so that the new application can be found.
            var restored = ApplicationCache.GetApplication(application.Application_Name + " (2)");
            Assert.NotNull(restored);
            using (var raft = Factory.CreateApplicationRaft(restored.Application_Id))
                Assert.Equal("Log-Information \"hello\";", (await raft.GetRaftItemAsync(RaftItemType.Script, "Hello")).ReadAllText());
            // The variable's value, stored as UTF-8 bytes, must come back on the renamed
            // application.
            Assert.Equal("hi", PrivobexLib.UTF8Encoding.GetString(DB.Variables_GetVariablesForScope(applicationId: restored.Application_Id).Single(v => v.Variable_Name == "Greeting").Variable_Value));
        }

        [Fact]
        public void Extensions_APackageInTheExtensionsFolderIsListed()
        {
            var folder = Path.Combine(Path.GetTempPath(), "extensions-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The package is a zip holding a upack.json manifest, plus an assembly copied from the
            // test's output folder into package/.
            using (var zip = ZipFile.Open(Path.Combine(folder, "Sample.upack"), ZipArchiveMode.Create))
            {
                using (var writer = new StreamWriter(zip.CreateEntry("upack.json").Open()))
                    writer.Write("{\"name\":\"Sample\",\"version\":\"1.2.3\",\"description\":\"A sample extension.\"}");
                zip.CreateEntryFromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Privobex.Extensions.Operations.ProGet.dll"), "package/Privobex.Extensions.Operations.ProGet.dll");
            }

            try
            {
                // Pointing the manager at the temp folder, with a cache folder beneath it, makes
                // it pick up the package. The finally block sets the configuration back to nulls.
                ExtensionsManager.SetEnvironmentConfiguration(folder, Path.Combine(folder, "cache"), null);

                var extension = ExtensionsManager.GetExtensions().Single(e => e.Name == "Sample");
                Assert.True(extension.LoadResult.Loaded);
                // The manifest's version string 1.2.3 is expected to come back as Version(1, 2,
                // 3).
                Assert.Equal(new Version(1, 2, 3), extension.Version);
                Assert.Equal("Privobex.Extensions.Operations.ProGet", extension.Assembly.GetName().Name);
                var details = WebPageTestHelper.Get("/administration/extensions/extension?ExtensionName=Sample");
                Assert.Equal(200, details.StatusCode);
                Assert.Contains("Sample Extension", details.Text);
            }
            finally
            {
                ExtensionsManager.SetEnvironmentConfiguration(null, null, null);
            }
        }

        [Fact]
        public void Extensions_HealthListsAPackageThatCantBeLoaded()
        {
            var folder = Path.Combine(Path.GetTempPath(), "extensions-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // This package holds only a readme, with no manifest and no assembly, so it is
            // expected to be listed but not loaded.
            using (var zip = ZipFile.Open(Path.Combine(folder, "Broken.upack"), ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("readme.txt").Open()))
                writer.Write("no manifest and no assembly");

            try
            {
                ExtensionsManager.SetEnvironmentConfiguration(folder, Path.Combine(folder, "cache"), null);

                Assert.False(ExtensionsManager.GetExtensions().Single(e => e.Name == "Broken").LoadResult.Loaded);
                var health = WebPageTestHelper.Get("/health", null);
                Assert.Equal(200, health.StatusCode);
                // The health body must still answer 200 and list the unloaded package with version
                // 0.0.
                Assert.Contains("\"Broken\": \"0.0\"", health.Body);
            }
            finally
            {
                ExtensionsManager.SetEnvironmentConfiguration(null, null, null);
            }
        }

        /// <summary>A new application with a release 1.0.</summary>
        internal static (int applicationId, int releaseId) CreateApplication(string prefix)
        {
            // The eight-character Guid suffix keeps application names unique across tests that
            // share the database.
            int applicationId = DB.Applications_CreateApplication(prefix + " " + Guid.NewGuid().ToString("N").Substring(0, 8), null, null, null, "Admin", null, "Admin", null, null, null, null, null).Value;
            DB.Releases_CreateOrUpdateRelease(applicationId, "1.0", null);
            // Clearing the cache lets later ApplicationCache lookups and pages see the new
            // application.
            ApplicationCache.Invalidate();
            return (applicationId, DB.Releases_GetReleaseSlim(applicationId, "1.0").Release_Id);
        }

        /// <summary>Runs the execution dispatcher until the execution <paramref name="find"/> gives has completed.</summary>
        private static async Task<Data.Tables.Executions_Extended> RunExecutionsAsync(Func<Data.Tables.Executions_Extended> find)
        {
            // It tries up to 100 rounds with a 100 ms pause after each, so about ten seconds of
            // waiting on top of the runs themselves, before throwing TimeoutException.
            for (int i = 0; i < 100; i++)
            {
                await DeploymentTests.CreateRunner("ExecutionDispatcherRunner").RunOnceAsync();
                var execution = find();
                // find may return null before the execution exists; the null-conditional treats
                // that as not yet complete.
                if (execution?.ExecutionRunState_Code == "C")
                    return execution;
                await Task.Delay(100);
            }
            throw new TimeoutException("The execution did not complete.");
        }
    }
}
