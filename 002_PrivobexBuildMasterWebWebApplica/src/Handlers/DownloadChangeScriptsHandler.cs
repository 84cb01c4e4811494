/*
 * Streams every change script of an application as one zip, with a folder per release number. The
 * application id is taken from the request path rather than from a bound argument, then checked
 * against the cache and the user's privileges. Entry names are made unique case-insensitively
 * before ".sql" is added, and each entry carries the script's modified date. The archive is built
 * in a temporary stream, rewound and transmitted asynchronously.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.IO;
using Privobex.Security;
using Privobex.Web.Handlers;

namespace Privobex.BuildMaster.Web.WebApplication.Handlers
{
    [ApplicationCanonicalUrl("/change-scripts/download-all")]
    internal sealed class DownloadChangeScriptsHandler : SimpleAsyncHandler
    {
        /// <summary>
        /// Produces the same path that the ApplicationCanonicalUrl attribute matches, for example
        /// "/applications/7/change-scripts/download-all".
        /// </summary>
        public static string BuildUrl(int applicationId) => "/applications/" + applicationId + "/change-scripts/download-all";

        protected override async Task ProcessRequestAsync(HttpContext context)
        {
            // Takes the first path segment after "/applications/"; for
            // "/applications/12/change-scripts/download-all" the group holds "12".
            var match = Regex.Match(context.Request.Url.AbsolutePath, @"/applications/([^/]+)/", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (!match.Success)
                throw new ArgumentException("Application ID not specified.");

            // A non-numeric segment such as "abc" passes the regex but fails here.
            if (!int.TryParse(match.Groups[1].Value, out int applicationId))
                throw new ArgumentException("Invalid application ID.");

            var application = ApplicationCache.GetApplication(applicationId);
            if (application == null)
                throw new ArgumentException("Invalid application ID.");

            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Application_ViewScripts, null, applicationId);

            var invalidPathRegex = "[" + Regex.Escape(new string(Path.GetInvalidFileNameChars())) + "]";

            // The null argument is passed in place of a release, so scripts of all releases are
            // fetched.
            var changeScripts = await DB.DatabaseChangeScripts_GetChangeScriptsAsync(applicationId, null, false);
            using (var ms = new TemporaryStream())
            {
                using (var archive = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    // Case-insensitive so names differing only by case still get distinct entries,
                    // since zip tools on case-insensitive file systems would otherwise collide
                    // them.
                    var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    foreach (var script in changeScripts)
                    {
                        // The release number becomes the folder. Invalid characters in either part
                        // are replaced with "-", while the joining "/" is kept as the path
                        // separator.
                        var entryName = Regex.Replace(script.Release_Number, invalidPathRegex, "-") + "/" + Regex.Replace(script.Script_Name, invalidPathRegex, "-");
                        // ".sql" is stripped before the uniqueness check so the "-" suffix lands
                        // before the extension.
                        if (entryName.EndsWith(".sql", StringComparison.OrdinalIgnoreCase))
                        {
                            entryName = entryName.Substring(0, entryName.Length - 4);
                        }

                        // Appends "-" until the name is new. For example, "1.0/a.sql" followed by
                        // "1.0/A" gives "1.0/a" and then "1.0/A-", which become "1.0/a.sql" and
                        // "1.0/A-.sql".
                        while (!usedNames.Add(entryName))
                        {
                            entryName += "-";
                        }

                        entryName += ".sql";

                        var entry = archive.CreateEntry(entryName);
                        // The stored date is treated as UTC (zero offset).
                        entry.LastWriteTime = new DateTimeOffset(script.ModifiedOn_Date, TimeSpan.Zero);
                        using (var zipStream = entry.Open())
                        using (var writer = new StreamWriter(zipStream, PrivobexLib.UTF8Encoding))
                        {
                            // Header line with the script's guid and id, followed by a blank line
                            // before the body.
                            writer.Write($"--AH:ScriptId={script.Script_Guid};{script.Script_Id}\n\n");
                            // A null body yields an entry containing only the header.
                            writer.Write(script.Script_Text ?? string.Empty);
                        }
                    }
                }

                ms.Position = 0;

                var zipFileName = Regex.Replace(application.Application_Name, invalidPathRegex, "-") + "-ChangeScripts.zip";
                await context.Response.TransmitStreamAsync(ms, zipFileName, "application/zip");
            }
        }
    }
}
