/*
 * Builds a zip of one release's change scripts and sends it as a download, optionally narrowed to
 * a single deployable. The handler checks the application, then checks that the release belongs to
 * it, then checks the user's right to view change scripts. It writes each matching script into an
 * in-memory archive in name order, then rewinds the stream and transmits it. Both the entry names
 * and the download name have file-name-invalid characters replaced with "_".
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.IO;
using Privobex.Security;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Handlers
{
    /// <summary>
    /// Serves the change scripts of one release of an application (of one deployable when given) as
    /// a zip, each script headed by its id as the change scripts export writes it.
    /// </summary>
    [CanonicalUrl("/databases/build-inedosql")]
    internal sealed class DownloadChangeScripterHandler : SimpleHandler
    {
        /// <summary>
        /// Bound from the query string; used for the cache lookup, the privilege check and the
        /// script query.
        /// </summary>
        [IdQueryStringArgument]
        public ApplicationId ApplicationId { get; set; }

        [QueryStringArgument]
        public int? ReleaseId { get; set; }

        /// <summary>
        /// When absent, scripts of every deployable in the release are included.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? DeployableId { get; set; }

        protected override void ProcessRequest(HttpContext context)
        {
            var application = ApplicationCache.GetApplication(this.ApplicationId) ?? throw new HttpException(404, "Invalid application ID.");
            var release = DB.Releases_GetReleaseSlimById(this.ReleaseId);
            // A missing release makes the left side null, which never equals an id, so it also
            // gets the 404. A release from another application is rejected the same way.
            if (release?.Application_Id != application.Application_Id)
                throw new HttpException(404, "Invalid release ID.");
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.ViewChangeScripts, applicationId: this.ApplicationId);

            // The query is by release number, not release id, so the release row is needed first.
            var scripts = DB.DatabaseChangeScripts_GetChangeScripts(this.ApplicationId, release.Release_Number)
                .Where(s => this.DeployableId == null || s.Deployable_Id == this.DeployableId)
                .OrderBy(s => s.Script_Name);

            // Character-class pattern built from the platform's invalid file-name characters,
            // escaped so characters like "\" or "]" stay literal inside the brackets.
            var invalidChars = "[" + Regex.Escape(new string(Path.GetInvalidFileNameChars())) + "]";
            using (var ms = new TemporaryStream())
            {
                // The leaveOpen flag keeps the stream usable after the archive is disposed.
                // Disposing the archive is what completes the zip, so it must happen before the
                // rewind.
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    foreach (var s in scripts)
                    {
                        var name = Regex.Replace(s.Script_Name, invalidChars, "_");
                        // ".sql" is appended unless the cleaned name already ends with it; for
                        // example, "init" becomes "init.sql". Two scripts that clean to the same
                        // name both go in under that name.
                        using (var writer = new StreamWriter(zip.CreateEntry(name.EndsWith(".sql") ? name : name + ".sql").Open(), PrivobexLib.UTF8Encoding))
                        {
                            // Header line carrying the script's guid and id, written ahead of the
                            // script body.
                            writer.WriteLine($"--AH:ScriptId={s.Script_Guid};{s.Script_Id}");
                            writer.Write(s.Script_Text);
                        }
                    }
                }

                // Rewind so transmission starts at the first byte of the finished zip.
                ms.Position = 0;
                // ProcessRequest is synchronous, so the async transmit is waited on here. The
                // download name is "<application>-<release>-ChangeScripts.zip" after cleaning.
                context.Response.TransmitStreamAsync(ms, Regex.Replace(application.Application_Name + "-" + release.Release_Number, invalidChars, "_") + "-ChangeScripts.zip", "application/zip").GetAwaiter().GetResult();
            }
        }
    }
}
