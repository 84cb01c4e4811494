/*
 * Streams an execution's log entries as plain text, filtered by a minimum level from the query
 * string. The request first loads the execution, rejects unknown ids with 400, and checks the
 * view-log privilege for its application and environment before writing any output. A second
 * privilege decides the redaction flag passed to the query. Entries are then formatted one per
 * line and either gzip-compressed in memory or written straight to the response.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.PageFree;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers
{
    [CanonicalUrl("/executions/logs")]
    internal sealed class ExecutionLogHandler : HttpTaskAsyncHandler
    {
        /// <summary>
        /// download is formatted as True or False, which the handler's case-insensitive check still
        /// matches; level is sent as its integer value.
        /// </summary>
        public static string BuildUrl(int executionId, MessageLevel level = MessageLevel.Debug, bool download = false)
        {
            return $"/executions/logs?executionId={executionId}&level={(int)level}&download={download}";
        }

        public override async Task ProcessRequestAsync(HttpContext context)
        {
            using (var db = new DB.Context())
            {
                var rawExecution = await db.Executions_GetExecutionAsync(AH.ParseInt(context.Request.QueryString["executionId"]));
                // A missing execution and a result of any other type both end as 400.
                var rawExec = rawExecution as Executions_Extended;
                if (rawExec == null)
                    throw new HttpException(400, "The specified executionId is invalid.");

                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.ViewServerExecutionEngineLog, applicationId: rawExec.Application_Id, environmentId: rawExec.Environment_Id);

                // A missing or unparseable level becomes 0.
                var minimumLevel = AH.ParseInt(context.Request.QueryString["level"]) ?? 0;

                var download = string.Equals(context.Request.QueryString["download"], "true", StringComparison.OrdinalIgnoreCase);
                if (download)
                {
                    context.Response.ContentType = "application/octet-stream";
                    context.Response.AppendHeader("Content-Disposition", $"attachment; filename=\"exec-log-{rawExec.Execution_Id}.txt\"");
                }
                else
                {
                    context.Response.ContentType = "text/plain";
                }

                bool canViewSecuredData = WebUserContext.CanPerformTask(BuildMasterSecuredTask.ViewServerExecutionData, applicationId: rawExec.Application_Id, environmentId: rawExec.Environment_Id);

                // isRedacted is Yes only when the caller holds the secured-data privilege and the
                // level is 0 or lower; the level filter is applied to the returned sequence after
                // the query.
                var entries = db.Executions_GetLogEntries(execution_Id: rawExec.Execution_Id, isRedacted: (canViewSecuredData && minimumLevel <= 0) ? YNIndicator.Yes : YNIndicator.No).Where(e => e.LogEntry_Level >= minimumLevel);

                if (context.CompressionSupported())
                {
                    using (var compressedStream = new MemoryStream())
                    {
                        // leaveOpen keeps the memory stream usable after the gzip stream is
                        // disposed, and that disposal writes the final block, so the length read
                        // below is complete.
                        using (var gzip = new GZipStream(compressedStream, CompressionMode.Compress, true))
                        {
                            WriteEntries(gzip, entries);
                        }

                        context.Response.AppendHeader("Content-Encoding", "gzip");
                        context.Response.AppendHeader("Content-Length", compressedStream.Length.ToString());
                        // Turns off response buffering so the copied bytes go out as they are
                        // written.
                        context.Response.BufferOutput = false;
                        // Rewinds to the start so the copy sends every compressed byte.
                        compressedStream.Position = 0;

                        await compressedStream.CopyToAsync(context.Response.OutputStream);
                    }
                }
                else
                {
                    WriteEntries(context.Response.OutputStream, entries);
                }
                context.Response.Flush();
            }
        }

        private static void WriteEntries(Stream output, System.Collections.Generic.IEnumerable<ScopedExecutionLogEntries> entries)
        {
            using (var writer = new StreamWriter(output, PrivobexLib.UTF8Encoding, 65536, true))
            {
                foreach (var entry in entries)
                {
                    WriteEntry(writer, entry);
                }
                writer.Flush();
            }
        }

        private static void WriteEntry(TextWriter writer, ScopedExecutionLogEntries entry)
        {
            // Thresholds are inclusive and tested in order, so a level between two named levels
            // takes the higher label, and a level above Error gets no label.
            if (entry.LogEntry_Level <= (int)MessageLevel.Debug)
                writer.Write("DEBUG: ");
            else if (entry.LogEntry_Level <= (int)MessageLevel.Information)
                writer.Write("INFO : ");
            else if (entry.LogEntry_Level <= (int)MessageLevel.Warning)
                writer.Write("WARN : ");
            else if (entry.LogEntry_Level <= (int)MessageLevel.Error)
                writer.Write("ERROR: ");

            // The "u" format writes a sortable date and time ending in Z.
            writer.Write(entry.LogEntry_Date.ToString("u"));
            writer.Write(" - ");
            // Log text is stored as bytes and decoded as UTF-8.
            writer.WriteLine(PrivobexLib.UTF8Encoding.GetString(entry.LogEntry_Text));
        }
    }
}
