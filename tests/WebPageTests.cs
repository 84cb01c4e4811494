/*
 * Exercises the web application's pages in process through WebPageTestHelper: signing in, the home
 * page, storing a license key, saving a setting through the all-settings page's change endpoint,
 * the /health JSON, URL routing, and the post-back rule that an empty required input shows an
 * error instead of running the page's action. xUnit builds a new instance for each test, so the
 * constructor runs the program's resetadminpassword command and clears the configuration, user,
 * licensing and application caches before every test. Each test therefore starts from the same
 * sign-in and reads values freshly loaded rather than copies cached by another test. Membership in
 * the Database collection keeps these tests from running in parallel with other tests in that
 * collection.
 */
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Security;
using Newtonsoft.Json.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Licensing;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Windows.ServiceApplication;
using Privobex.Consolation;
using Xunit;

namespace Privobex.BuildMaster.Tests
{
    /// <summary>The pages of the web application's start: sign-in, home, licensing, settings, /health, and the page framework's rules.</summary>
    [Collection("Database")]
    public sealed class WebPageTests
    {
        public WebPageTests(TestDatabase database)
        {
            ConsoleApplication.Run(typeof(Program), new[] { "resetadminpassword" });
            // The caches are cleared after the command, so values it or an earlier test wrote are
            // loaded again rather than served from a stale copy.
            BuildMasterConfig.InvalidateCache();
            WebUserContext.InvalidateCache();
            LicensingInformation.InvalidateCache();
            ApplicationCache.Invalidate();
        }

        [Fact]
        public void SignIn_AdminAdmin_SetsTheCookieAndGoesHome()
        {
            // Posts the sign-in form back with the Log In button. A successful sign-in answers 302
            // to the root and sets the forms authentication cookie.
            var response = WebPageTestHelper.PostBack("/log-in", "Log In", null, "Admin", "Admin");

            Assert.Equal(302, response.StatusCode);
            Assert.Equal("/", response.RedirectLocation);
            // The cookie name comes from the forms authentication configuration. If the cookie is
            // missing, the null-conditional yields null and the assertion fails.
            Assert.False(string.IsNullOrEmpty(response.Context.Response.Cookies[FormsAuthentication.FormsCookieName]?.Value));
        }

        [Fact]
        public void SignIn_WrongPassword_IsRefused()
        {
            var response = WebPageTestHelper.PostBack("/log-in", "Log In", null, "Admin", "wrong");

            // A refused sign-in renders the page again with 200 and no redirect, and the error
            // text is shown in it.
            Assert.Equal(200, response.StatusCode);
            Assert.Null(response.RedirectLocation);
            Assert.Contains("Your login attempt was not successful.", response.Text);
        }

        [Fact]
        public void Home_Renders()
        {
            var response = WebPageTestHelper.Get("/");

            Assert.Equal(200, response.StatusCode);
            Assert.Contains("<title>System Overview</title>", response.Body);
            Assert.Contains("Welcome to BuildMaster!", response.Text);
        }

        [Fact]
        public void LicenseKey_IsStoredAndShownRefused()
        {
            // The key is stored even though the licensing check then reports it invalid, and the
            // overview page shows both the key and the refusal.
            WebPageTestHelper.PostBack("/administration/licensing/change-license-key", "Save", "Admin", "TEST-KEY-1234");

            Assert.Equal("TEST-KEY-1234", BuildMasterConfig.Licensing.Key);
            Assert.False(LicensingInformation.Current.IsLicenseKeyValid);
            var overview = WebPageTestHelper.Get("/administration/licensing");
            Assert.Contains("TEST-KEY-1234", overview.Text);
            Assert.Contains("The license key is not valid.", overview.Text);
        }

        [Fact]
        public void AllSettings_SavedSettingIsReadBack()
        {
            var page = WebPageTestHelper.Get("/administration/all-settings");
            // The change endpoint's URL is taken from the changeSetting property embedded in the
            // page rather than written here. If nothing matches, Groups[1].Value is empty.
            var changeSetting = Regex.Match(page.Body, "\"changeSetting\":\"([^\"]+)\"").Groups[1].Value;

            // newValue is sent as a JSON string literal with its quotes, while the stored host
            // reads back without them.
            var saved = WebPageTestHelper.Post(changeSetting, new[] { WebPageTestHelper.Value("name", "Proxy.Host"), WebPageTestHelper.Value("newValue", "\"proxy.test\"") });

            Assert.Equal(200, saved.StatusCode);
            // The cache is cleared again, so the read below sees what the post stored rather than
            // the value loaded when the test began.
            BuildMasterConfig.InvalidateCache();
            Assert.Equal("proxy.test", BuildMasterConfig.Proxy.Host);
            Assert.Contains("\"proxy.test\"", WebPageTestHelper.Get("/administration/all-settings").Body);
            BuildMasterConfig.Proxy.Host = null;
        }

        [Fact]
        public void Health_WritesJson()
        {
            var response = WebPageTestHelper.Get("/health", null);

            var health = JObject.Parse(response.Body);
            Assert.Equal("BuildMaster", (string)health["applicationName"]);
            Assert.Equal(JTokenType.Object, health["extensionsInstalled"].Type);
            // With the key left unset or invalid, the license status reads Error. Either service
            // status is accepted.
            Assert.Equal("Error", (string)health["licenseStatus"]);
            Assert.Contains((string)health["serviceStatus"], new[] { "OK", "Error" });
        }

        [Fact]
        public void Routing_CanonicalUrl_InAnyCaseAndWithATrailingSlash()
        {
            // Matching ignores case and a trailing slash, so both URLs resolve to the same page
            // type, which is compared by name.
            Assert.Equal("LogInPage", WebPageTestHelper.GetHandler("/log-in").GetType().Name);
            Assert.Equal("LogInPage", WebPageTestHelper.GetHandler("/Log-In/").GetType().Name);
        }

        [Fact]
        public void Routing_ApplicationPrefix_SetsTheApplication()
        {
            // A random eight-character suffix keeps the name unique in the shared database. The
            // cache is invalidated so that routing sees the new id.
            int id = DB.Applications_CreateApplication("Routing Test " + System.Guid.NewGuid().ToString("N").Substring(0, 8), null, null, null, "Admin", null, "Admin", null, null, null, null, null).Value;
            ApplicationCache.Invalidate();

            var handler = WebPageTestHelper.GetHandler("/applications/" + id + "/overview");

            Assert.Equal("ApplicationOverviewPage", handler.GetType().Name);
            Assert.Equal(id, ((ApplicationId)handler.GetType().GetProperty("ApplicationId").GetValue(handler)).Id);
            // An id with no application, or the application page without its prefix, resolves to
            // no handler.
            Assert.Null(WebPageTestHelper.GetHandler("/applications/999999/overview"));
            Assert.Null(WebPageTestHelper.GetHandler("/overview"));
        }

        [Fact]
        public void Routing_UnknownUrl_HasNoHandler()
        {
            Assert.Null(WebPageTestHelper.GetHandler("/no/such/page"));
            // With no handler, a full request answers 404.
            Assert.Equal(404, WebPageTestHelper.Get("/no/such/page").StatusCode);
        }

        [Fact]
        public void PostBack_RequiredInputLeftEmpty_ShowsItsErrorAndRunsNoAction()
        {
            // The key is seeded so the test can show that the empty post left it unchanged.
            BuildMasterConfig.Licensing.Key = "KEPT-KEY";

            var response = WebPageTestHelper.PostBack("/administration/licensing/change-license-key", "Save", "Admin", "");

            Assert.Contains("A value is required.", response.Text);
            // The test takes the modal-closing script as the sign that the action ran, so its
            // absence shows that the save was skipped.
            Assert.DoesNotContain("<script type=\"text/javascript\">PrivobexWeb.closeModal(", response.Body);
            // Reloading the configuration confirms that the stored key, not a cached copy, is
            // still KEPT-KEY.
            BuildMasterConfig.InvalidateCache();
            Assert.Equal("KEPT-KEY", BuildMasterConfig.Licensing.Key);
        }
    }
}
