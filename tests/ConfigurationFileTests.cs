/*
 * Tests configuration files against an application that the constructor creates for each test. One
 * test checks that the create page shows the template key syntax. The other stores versions for
 * two instances and asks the deploy page's preview endpoint for one of them. Versions builds the
 * XML that the versions call takes, with one Version element per instance and the file text
 * encoded in Base64.
 */
using System;
using System.Text;
using Newtonsoft.Json.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Windows.ServiceApplication;
using Privobex.Consolation;
using Xunit;

namespace Privobex.BuildMaster.Tests
{
    /// <summary>Configuration files: creating one, and deploying a version of its instances.</summary>
    [Collection("Database")]
    public sealed class ConfigurationFileTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own uniquely named
        /// application.
        /// </summary>
        private readonly int applicationId;

        public ConfigurationFileTests(TestDatabase database)
        {
            ConsoleApplication.Run(typeof(Program), new[] { "resetadminpassword" });
            WebUserContext.InvalidateCache();
            this.applicationId = DB.Applications_CreateApplication("Config " + Guid.NewGuid().ToString("N").Substring(0, 8), null, null, null, "Admin", null, "Admin", null, null, null, null, null).Value;
        }

        [Fact]
        public void Create_ShowsTheTemplateHelpText()
        {
            var page = WebPageTestHelper.Get("/applications/configuration-files/create?ApplicationId=" + this.applicationId);

            Assert.Equal(200, page.StatusCode);
            Assert.Contains("<%key%>", page.Text);
        }

        [Fact]
        public void Preview_VersionTheInstanceDidNotChange_ShowsItsLatestVersionBelow()
        {
            int fileId = DB.ConfigurationFiles_CreateConfigurationFile(this.applicationId, null, "app.config", null, null).Value;
            foreach (var instance in new[] { "Production", "Test" })
                DB.Context.Default.ConfigurationFiles_CreateConfigurationFileInstanceAsync(fileId, instance, null, "N", null, null, "T").GetAwaiter().GetResult();
            DB.ConfigurationFiles_CreateConfigurationFileVersions(fileId, Versions("Production", "prod v1", "Test", "test v1"), null);
            // The first call stores both instances; the second changes only Test, so Production
            // has no text of its own in version 2.
            DB.ConfigurationFiles_CreateConfigurationFileVersions(fileId, Versions("Test", "test v2"), null);

            // The preview asks for Production at version 2, passing the ids and version number as
            // form fields.
            var preview = WebPageTestHelper.Post(
                "/0x44/Privobex.BuildMaster.Web.WebApplication/Privobex.BuildMaster.Web.WebApplication.Pages.ConfigFiles.DeployConfigurationFilePage/PreviewConfigFile",
                new[] { WebPageTestHelper.Value("configFileId", fileId.ToString()), WebPageTestHelper.Value("instanceName", "Production"), WebPageTestHelper.Value("serverId", "1"), WebPageTestHelper.Value("versionNumber", "2") });

            var result = JObject.Parse(preview.Body);
            Assert.True((bool)result["success"], preview.Body);
            // Production has no text at version 2, so the preview must fall back to its latest
            // earlier text, prod v1.
            Assert.Equal("prod v1", (string)result["preview"]);
        }

        private static string Versions(params string[] instanceAndText)
        {
            var xml = new StringBuilder("<ConfigFiles>");
            // Arguments come in pairs, so the count must be even. Versions("Test", "test v2")
            // yields one element with Instance_Name="Test" and File_Bytes set to the Base64 of the
            // UTF-8 text.
            for (int i = 0; i < instanceAndText.Length; i += 2)
                xml.Append($"<Version Instance_Name=\"{instanceAndText[i]}\" File_Bytes=\"{Convert.ToBase64String(Encoding.UTF8.GetBytes(instanceAndText[i + 1]))}\" />");
            return xml.Append("</ConfigFiles>").ToString();
        }
    }
}
