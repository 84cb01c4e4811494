/*
 * Saves user preferences through the preferences page's postback and checks how later pages render
 * them. A favourite application shows up as the first group in the header picker's JSON on the
 * home page. A chosen time zone changes how a release's creation date is printed. The constructor
 * resets the admin password and clears the cached user data.
 */
using System;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Windows.ServiceApplication;
using Privobex.Consolation;
using Xunit;

namespace Privobex.BuildMaster.Tests
{
    /// <summary>
    /// The user preferences page: favourite applications are listed first by the application picker
    /// in the header of every page; dates are shown in the chosen time zone.
    /// </summary>
    [Collection("Database")]
    public sealed class FavoriteApplicationsTests
    {
        public FavoriteApplicationsTests(TestDatabase database)
        {
            ConsoleApplication.Run(typeof(Program), new[] { "resetadminpassword" });
            WebUserContext.InvalidateCache();
        }

        [Fact]
        public void FavoriteSavedInThePreferencesIsInTheHeader()
        {
            var name = "Favorite " + Guid.NewGuid().ToString("N").Substring(0, 8);
            int id = DB.Applications_CreateApplication(name, null, null, null, "Admin", null, "Admin", null, null, null, null, null).Value;

            // The values after the button text fill the form in order: first the user, then the
            // favourite application's name.
            WebPageTestHelper.PostBack("/users/preferences", "Save", "Admin", name);
            var home = WebPageTestHelper.Get("/");

            // The header's application picker gets the favourites as its first group.
            Assert.Contains("\"favorites\":[{\"id\":\"f\",\"text\":\"Favorites\",\"children\":[{\"id\":\"" + id + "\",\"text\":\"" + name + "\"", home.Body);
        }

        [Fact]
        public void TimeZoneSavedInThePreferencesIsTheOneAReleasesDateShowsIn()
        {
            var (applicationId, releaseId) = ComponentTypeTests.CreateApplication("Time Zone");
            // The stored date is marked as UTC so it can be converted the way the page is expected
            // to convert it.
            var created = DateTime.SpecifyKind(DB.Releases_GetReleaseSlim(applicationId, "1.0").CreatedOn_Date, DateTimeKind.Utc);
            var url = "/applications/" + applicationId + "/releases/release?ReleaseId=" + releaseId;
            // The zone is looked up by the IANA id Asia/Tokyo, but the form is sent its display
            // name. The expected cell shows the converted date in short g format followed by by
            // SYSTEM.
            var zone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Tokyo");

            WebPageTestHelper.PostBack("/users/preferences", "Save", "Admin", string.Empty, zone.DisplayName);
            Assert.Contains("<td>" + TimeZoneInfo.ConvertTimeFromUtc(created, zone).ToString("g") + " by SYSTEM</td>", WebPageTestHelper.Get(url).Body);

            // cleared, the server's zone
            WebPageTestHelper.PostBack("/users/preferences", "Save", "Admin", string.Empty, string.Empty);
            // With the zone saved as empty, the date is expected in the server's local time.
            Assert.Contains("<td>" + created.ToLocalTime().ToString("g") + " by SYSTEM</td>", WebPageTestHelper.Get(url).Body);
        }
    }
}
