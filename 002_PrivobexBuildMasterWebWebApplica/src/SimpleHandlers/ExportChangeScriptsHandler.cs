/*
 * Packages an application's database change scripts into a zip and sends it as a download. The
 * application ID comes from the URL path that BuildUrl builds, and an optional deployableId query
 * value narrows the scripts. Each script becomes one .sql entry inside a folder for its release.
 * The entries are written to a temporary stream, which is rewound and transmitted once the archive
 * is complete.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.IO;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Handlers;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers
{
    [ApplicationCanonicalUrl("/change-scripts/export")]
    internal sealed class ExportChangeScriptsHandler : SimpleAsyncHandler
    {
        public static string BuildUrl(int applicationId)
        {
            return "/applications/" + applicationId + "/change-scripts/export";
        }

        protected override async Task ProcessRequestAsync(HttpContext context)
        {
            // Takes the first path segment after /applications/, so
            // /applications/12/change-scripts/export yields "12"; a non-numeric segment or an
            // application missing from the cache fails before the privilege check.
            var applicationIdMatch = Regex.Match(context.Request.Url.AbsolutePath, @"/applications/([^/]+)/", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
            if (!applicationIdMatch.Success)
                throw new ArgumentException("Application ID not specified.");

            int applicationId;
            if (!int.TryParse(applicationIdMatch.Groups[1].Value, out applicationId))
                throw new ArgumentException("Invalid application ID.");

            var app = ApplicationCache.GetApplication(applicationId);
            if (app == null)
                throw new ArgumentException("Invalid application ID.");

            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.ViewChangeScripts, applicationId: applicationId);

            var deployableId = AH.ParseInt(context.Request.QueryString["deployableId"]);

            // Scripts are ordered by numeric release number and then by name, which sets the order
            // of the zip entries.
            var scripts = from s in await Data.DB.DatabaseChangeScripts_GetChangeScriptsAsync(applicationId, null, false, null)
                          where
                              (!deployableId.HasValue || s.Deployable_Id == deployableId)
                          orderby s.Numeric_Release_Number, s.Script_Name
                          select s;

            using (var ms = new TemporaryStream())
            {
                // leaveOpen is true, so disposing the archive finishes writing it but leaves the
                // temporary stream open for transmission.
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    foreach (var s in scripts)
                    {
                        // For release number 3, release name "1.2" and script "tables/init", the
                        // entry is "0003. 1.2/tables/init.sql"; ".sql" is appended only when the
                        // name lacks it in any letter case.
                        string filename = string.Format("{0:D4}. {1}/{2}", s.Numeric_Release_Number, Escape(s.Release_Name), EscapePath(s.Script_Name));
                        if (!filename.EndsWith(".sql", StringComparison.OrdinalIgnoreCase))
                            filename += ".sql";

                        var entry = zip.CreateEntry(filename);
                        entry.LastWriteTime = s.ModifiedOn_Date.ToLocalTime();
                        using (var entryStream = entry.Open())
                        using (var sw = new StreamWriter(entryStream, PrivobexLib.UTF8Encoding))
                        {
                            // The first line of each file records the script's GUID and numeric ID
                            // ahead of the script text.
                            sw.WriteLine(string.Format("--AH:ScriptId={0};{1}", s.Script_Guid, s.Script_Id));
                            sw.Write(s.Script_Text);
                        }
                    }
                }

                // Rewinding is needed because writing the archive left the position at its end.
                ms.Position = 0;
                await context.Response.TransmitStreamAsync(ms, Escape(app.Application_Name) + "-ChangeScripts.zip");
            }
        }

        private static string Escape(string fileName)
        {
            return Regex.Replace(fileName, "[" + Regex.Escape(new string(Path.GetInvalidFileNameChars())) + "]", "_");
        }

        /// <summary>
        /// Same as Escape except that forward slashes are kept, so a slash in a script name creates
        /// subfolders in the zip.
        /// </summary>
        private static string EscapePath(string fileName)
        {
            return Regex.Replace(fileName, "[" + Regex.Escape(new string(Path.GetInvalidFileNameChars()).Replace("/", string.Empty)) + "]", "_");
        }
    }
}
