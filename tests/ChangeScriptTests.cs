/*
 * Creates an application with release 1.0 and one change script, then downloads that script in two
 * ways and checks that each response is a zip naming it. The first way is the deployment-tool
 * page's postback and its redirect, and the second is the release package URL. Before each test,
 * the constructor runs the resetadminpassword command and clears the user and application caches.
 */
using System;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Windows.ServiceApplication;
using Privobex.Consolation;
using Xunit;

namespace Privobex.BuildMaster.Tests
{
    /// <summary>Change scripts: the deployment tool's download and the release's change script package.</summary>
    [Collection("Database")]
    public sealed class ChangeScriptTests
    {
        public ChangeScriptTests(TestDatabase database)
        {
            // Clearing the caches after the reset means the pages read the rows the test writes
            // through DB, not copies cached by earlier tests.
            ConsoleApplication.Run(typeof(Program), new[] { "resetadminpassword" });
            WebUserContext.InvalidateCache();
            ApplicationCache.Invalidate();
        }

        [Fact]
        public void DeploymentTool_AndReleasePackage_DownloadTheReleasesScripts()
        {
            int appId = DB.Applications_CreateApplication("Scripts " + Guid.NewGuid().ToString("N").Substring(0, 8), null, null, null, "Admin", null, "Admin", null, null, null, null, null).Value;
            DB.Releases_CreateOrUpdateRelease(appId, "1.0", null);
            DB.DatabaseChangeScripts_CreateOrUpdateChangeScript(appId, "1.0", null, "Init", "CREATE TABLE t (x int);", true, null, null);

            // The download page answers the postback with a 302. The zip is fetched from the
            // redirect target, where the script sits under its release folder as 1.0/Init.sql.
            var tool = WebPageTestHelper.PostBack($"/applications/{appId}/change-scripts/download-deployment-tool", "Download");
            Assert.Equal(302, tool.StatusCode);
            AssertZipHolds(WebPageTestHelper.Get(tool.RedirectLocation), "1.0/Init.sql");

            var releaseId = DB.Releases_GetReleaseSlim(appId, "1.0").Release_Id;
            // The release package lists the same script at its root, without the release folder.
            AssertZipHolds(WebPageTestHelper.Get($"/databases/build-inedosql?ApplicationId={appId}&ReleaseId={releaseId}"), "Init.sql");
        }

        /// <summary>A zip names its entries in plain text (the body is read as text, so only the names are looked for).</summary>
        private static void AssertZipHolds(WebPageResponse response, string entryName)
        {
            Assert.Equal(200, response.StatusCode);
            // A zip archive starts with the bytes PK, so a body that starts with them is taken as
            // an archive.
            Assert.StartsWith("PK", response.Body);
            Assert.Contains(entryName, response.Body);
        }
    }
}
