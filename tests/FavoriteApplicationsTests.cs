using System;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Windows.ServiceApplication;
using Privobex.Consolation;
using Xunit;

namespace Privobex.BuildMaster.Tests
{
    /// <summary>
    /// Favourite applications (the user preferences page) are listed first by the application picker
    /// in the header of every page.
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

            WebPageTestHelper.PostBack("/users/preferences", "Save", "Admin", name);
            var home = WebPageTestHelper.Get("/");

            // The header's application picker gets the favourites as its first group.
            Assert.Contains("\"favorites\":[{\"id\":\"f\",\"text\":\"Favorites\",\"children\":[{\"id\":\"" + id + "\",\"text\":\"" + name + "\"", home.Body);
        }
    }
}
