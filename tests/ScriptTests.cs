/*
 * Drives the scripts list page end to end in memory. A script is written straight into the default
 * raft, and a module is created by posting back the list's create link. The refreshed list is then
 * checked for a rename link and a working delete link. Requests go through WebPageTestHelper,
 * signed in as Admin unless told otherwise, and links are taken from the HTML by a regex.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Windows.ServiceApplication;
using Privobex.Consolation;
using Privobex.Extensibility.RaftRepositories;
using Xunit;

namespace Privobex.BuildMaster.Tests
{
    /// <summary>Scripts, plans and modules: the list and the pages it links to.</summary>
    [Collection("Database")]
    public sealed class ScriptTests
    {
        /// <summary>
        /// The database fixture puts the class in the Database collection. The program's
        /// resetadminpassword command runs through its console entry, and WebUserContext's cache is
        /// cleared so later sign-ins do not reuse cached user data.
        /// </summary>
        public ScriptTests(TestDatabase database)
        {
            ConsoleApplication.Run(typeof(Program), new[] { "resetadminpassword" });
            WebUserContext.InvalidateCache();
        }

        [Fact]
        public void ListScripts_ListsScriptsAndModules_WithWorkingRenameAndDeleteLinks()
        {
            RaftItems.WriteItem(new RaftItemId(RaftId.DefaultRaftId, null, RaftItemType.Script, "ListedScript.ps1"), "Write-Host 1");
            var links = Links(WebPageTestHelper.Get("/scripts/all"));
            // "Create  Module", with its two spaces, must match the page's trimmed button text
            // exactly. "Admin" is the user name, and "ListedModule" fills the page's first input.
            WebPageTestHelper.PostBack(links.Single(l => l.Contains("/scripts/create?ItemType=Module")), "Create  Module", "Admin", "ListedModule");

            var list = WebPageTestHelper.Get("/scripts/all");
            Assert.Contains("ListedScript.ps1", list.Text);
            links = Links(list);
            Assert.Contains(links, l => l.Contains("/scripts/rename") && l.Contains("ListedScript.ps1"));
            // Single fails the test unless exactly one href holds both "delete" and the module's
            // name.
            var delete = links.Single(l => l.Contains("delete") && l.Contains("ListedModule"));
            var deleted = WebPageTestHelper.PostBack(delete, "Delete Script");
            Assert.Equal(200, deleted.StatusCode);
            Assert.DoesNotContain("ListedModule", WebPageTestHelper.Get("/scripts/all").Text);
        }

        /// <summary>
        /// Collects every double-quoted href value, raw and in document order; entities such as
        /// &amp;amp; are not decoded.
        /// </summary>
        private static List<string> Links(WebPageResponse page) => Regex.Matches(page.Text, "href=\"([^\"]*)\"").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
    }
}
