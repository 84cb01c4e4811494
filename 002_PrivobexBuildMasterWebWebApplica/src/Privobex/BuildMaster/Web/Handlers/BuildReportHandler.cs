/*
 * Serves stored build outputs from URLs of the form /build-report/{execution}/{sequence}/{path}.
 * ProcessRequest parses the two numbers, loads the output and checks that the user may view build
 * details for the execution's application and environment. It then writes the output as plain
 * text, as HTML or as one file from a zip archive, depending on the output's type code. For zipped
 * reports, a tracker entry in the archive names the default page on its first line and an optional
 * preview page on its second; both HasPreview and WriteZippedHtml read it.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.Handlers
{
    /// <summary>
    /// Serves build-report/4412/1/bmbuildreportindex.htm
    /// </summary>
    [RegexUrl("/build-report/", @".+")]
    internal sealed class BuildReportHandler : IHttpHandler
    {
        /// <summary>
        /// WriteZippedHtml resolves this request path to the first line of the archive's tracker
        /// entry, and it treats an empty path the same way.
        /// </summary>
        private const string DefaultReportPage = "bmbuildreportindex.htm";
        /// <summary>
        /// WriteZippedHtml resolves this request path to the tracker's second line, which names the
        /// preview page.
        /// </summary>
        private const string PreviewReportPage = "bmbuildreportindex-preview.htm";

        /// <summary>
        /// Compares archive entry names without regard to case and treats '/' and '\' as the same
        /// character, so "Img/Logo.PNG" and "img\logo.png" compare as 0. Only Equals is used, as a
        /// fallback lookup when no entry has the exact name.
        /// </summary>
        private sealed class PathComparer : StringComparer
        {
            public override int Compare(string x, string y)
            {
                // Two nulls or two equal strings are equal; otherwise a null or empty string sorts
                // before any non-empty one.
                if (x == y) return 0;

                if (string.IsNullOrEmpty(x)) return -1;
                if (string.IsNullOrEmpty(y)) return 1;

                // Walks the characters of x. If y runs out first, x is longer and sorts after y;
                // if y is still longer after the loop, y sorts after x.
                var len = x.Length;

                for (int i = 0; i < len; i++)
                {
                    if (y.Length == i) return 1; //y is shorter, 

                    var xC = char.ToLowerInvariant(x[i]);
                    var yC = char.ToLowerInvariant(y[i]);

                    // Characters are compared in lowercase, and separator mismatches are the only
                    // differences that are forgiven.
                    var result = xC.CompareTo(yC);
                    if (result != 0)
                    {
                        //Permit forward slash and backslash to be equal 
                        if (xC == '/' && yC == '\\')
                            continue;
                        else if (xC == '\\' && yC == '/')
                            continue;
                        else
                            return result;
                    }
                }
                if (y.Length > len) return -1;  //y is longer, return negative

                return 0;

            }

            public override bool Equals(string x, string y) => this.Compare(x, y) == 0;

            public override int GetHashCode(string obj)
            {
                if (obj == null) return 0;
                return obj.GetHashCode();
            }
        }

        public static string MakeUrl(int applicationId, int executionId, int outputSequence)
        {
            return $"/build-report/{executionId}/{outputSequence}/{DefaultReportPage}";
        }
        public static string MakePreviewUrl(int applicationId, int executionId, int outputSequence)
        {
            return $"/build-report/{executionId}/{outputSequence}/{PreviewReportPage}";
        }
        /// <summary>
        /// Reports whether a preview page exists for an output. An output that is not zipped always
        /// counts as having one, and a missing output throws ArgumentException. For a zip, the
        /// answer is whether the tracker entry's second line is non-empty.
        /// </summary>
        public static bool HasPreview(int applicationId, int executionId, int outputSequence)
        {
            var output = DB.BuildOutputs_GetOutput(executionId, outputSequence);
            if (output == null) throw new ArgumentException();

            if (output.OutputType_Code != "Z")
                return true;

            using (var ms = new MemoryStream(output.Output_Bytes, false))
            using (var archive = new ZipArchive(ms, ZipArchiveMode.Read))
            {

                var defaultPageTracker = archive.GetEntry("__BuildMaster_DefaultPage__");
                using (var stream = defaultPageTracker.Open())
                using (var reader = new StreamReader(stream))
                {
                    var firstLine = reader.ReadLine();
                    var previewFilePath = reader.ReadLine();
                    // ReadLine returns null at the end of the stream, so a tracker with only one
                    // line also yields false.
                    return !string.IsNullOrEmpty(previewFilePath);
                }

            }
        }

        /// <summary>
        /// Returning false tells ASP.NET not to reuse this handler instance for another request.
        /// </summary>
        bool IHttpHandler.IsReusable => false;

        /// <summary>
        /// For "/build-report/4412/1/bmbuildreportindex.htm" this captures exec 4412, seq 1 and
        /// path "bmbuildreportindex.htm". The path group is optional and cannot contain whitespace.
        /// </summary>
        private static readonly Regex UrlRegex = new Regex(
            "^/build-report/(?<exec>\\d+)/(?<seq>\\d+)(/(?<path>\\S+))?", 
            RegexOptions.IgnoreCase | RegexOptions.Compiled
        );

        void IHttpHandler.ProcessRequest(HttpContext context)
        {
            var match = UrlRegex.Match(context.Request.Url.AbsolutePath);
            if (match == null || !match.Success) throw new ArgumentException();

            // The groups hold only digits, but a number too large for an int makes int.Parse throw
            // OverflowException.
            var executionId = int.Parse(match.Groups["exec"].Value);
            var sequence = int.Parse(match.Groups["seq"].Value);

            var output = DB.BuildOutputs_GetOutput(executionId, sequence);
            if (output == null) throw new ArgumentException();

            //validate privileges
            var execution = DB.Executions_GetExecution(output.Execution_Id);
            // Privileges are checked before any content is written, against the execution that the
            // output belongs to.
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.ViewBuildDetails, applicationId: execution.Application_Id, environmentId: execution.Environment_Id);

            switch (output.OutputType_Code)
            {
                case "T": // Plaintext

                    WritePlainText(context, output.Output_Bytes);

                    break;

                case "H": //HTML

                    WriteHtml(context, output.Output_Bytes);

                    break;

                case "Z": // Zipped HTML

                    // Passes null when the URL has no path after the sequence number, and
                    // WriteZippedHtml treats that as a request for the default page.
                    WriteZippedHtml(context, output.Output_Bytes, match.Groups["path"].Success ? match.Groups["path"].Value : null);

                    break;

                default:                    
                    throw new ArgumentException();
            }
        }

        private static void WritePlainText(HttpContext context, byte[] data)
        {
            if (data == null || data.Length == 0) return;

            context.Response.ContentType = "text/plain";
            context.Response.Write(Encoding.UTF8.GetString(data));
        }

        private static void WriteHtml(HttpContext context, byte[] data)
        {
            if (data == null || data.Length == 0) return;

            context.Response.ContentType = "text/html";
            var html = Encoding.UTF8.GetString(data);

            html = ReplaceV4StyleRubbish(html);

            context.Response.Write(html);
        }

        private static string ReplaceV4StyleRubbish(string html)
        {
            return html;
        }

        private static void WriteZippedHtml(HttpContext context, byte[] data, string path)
        {
            // The content type is first guessed from the requested path. It is replaced with
            // text/html when the path is one of the two pages that the tracker resolves.
            context.Response.ContentType = Privobex.Web.MimeMapping.GetMimeMapping(path);
            if (data == null || data.Length == 0) return;

            using (var ms = new MemoryStream(data, false))
            using (var archive = new ZipArchive(ms, ZipArchiveMode.Read))
            {
                if (string.IsNullOrEmpty(path) || string.Equals(path, "bmbuildreportindex.htm", StringComparison.OrdinalIgnoreCase))
                {
                    var defaultPageTracker = archive.GetEntry("__BuildMaster_DefaultPage__");

                    using (var stream = defaultPageTracker.Open())
                        path = new StreamReader(stream).ReadLine();
                    context.Response.ContentType = "text/html";
                }
                else if (string.Equals(path, "bmbuildreportindex-preview.htm", StringComparison.OrdinalIgnoreCase))
                {
                    var defaultPageTracker = archive.GetEntry("__BuildMaster_DefaultPage__");

                    using (var stream = defaultPageTracker.Open())
                    {

                        var reader = new StreamReader(stream);
                        var firstLine = reader.ReadLine(); //skip the first line of the default page tracker file
                        path = reader.ReadLine();

                        if (string.IsNullOrEmpty(path))
                        { //This means there is no preview specified
                            // When no preview is recorded, the response ends without a body.
                            return;
                        }
                    }
                    context.Response.ContentType = "text/html";
                }

                var comp = new PathComparer();
                // Each URL-escaped segment is decoded and the segments are joined again with
                // backslashes, so "css/my%20file.css" becomes "css\my file.css".
                var decodedPath = string.Join(@"\", path.Split(new[] { '/', '\\' }).Select(Uri.UnescapeDataString));
                // Tries the exact entry name first and then scans every entry with PathComparer.
                // Differences in case or separators still match, at the cost of a linear search.
                var entry = archive.GetEntry(decodedPath) ?? archive.Entries.FirstOrDefault(e => comp.Equals(e.FullName, decodedPath));

                // If no entry matches, FileNotFoundException is raised with the undecoded path in
                // its message.
                if (entry == null)
                    throw new FileNotFoundException(path + " not found in zipped report entry.");

                using (var stream = entry.Open())
                    stream.CopyTo(context.Response.OutputStream);
            }
        }
    }
}
