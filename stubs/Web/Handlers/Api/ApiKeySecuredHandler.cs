// Replacement for the outside Privobex.Web library: the base of the API handlers secured by API
// keys. The key is read from the X-ApiKey header, the "key" query string or form value, or the
// password of HTTP basic authentication; the application's stored key of that text (its
// configuration deserialized) is handed to the handler with the response stream. An HttpException
// becomes the response's status and message; every request that gave a key is logged through the
// application's logger.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Privobex.Serialization;

namespace Privobex.Web.Handlers.Api
{
    public abstract class ApiKeySecuredHandler : SimpleAsyncHandler
    {
        private static Func<string, object> fetchKey;
        private static Func<LogRequestInput, Task> logRequestAsync;

        /// <summary>The application's database types, stored procedures, key lookups and request logger.</summary>
        public static Type OutputTableType { get; private set; }
        public static Type DbTableType { get; private set; }
        public static Func<IEnumerable<StoredProcInfo>> StoredProcLoader { get; private set; }
        public static Func<IEnumerable<object>> KeyLister { get; private set; }

        /// <param name="keyFetcher">The stored key of a text (a row with ApiKey_Text and ApiKey_Configuration), or null.</param>
        public static void Initialize(Type outputTableType, Type dbTableType, Func<IEnumerable<StoredProcInfo>> storedProcLoader, Func<IEnumerable<object>> keyLister, Func<string, object> keyFetcher, Func<LogRequestInput, Task> logRequest)
        {
            OutputTableType = outputTableType;
            DbTableType = dbTableType;
            StoredProcLoader = storedProcLoader;
            KeyLister = keyLister;
            fetchKey = keyFetcher;
            logRequestAsync = logRequest;
        }

        /// <summary>Whether the response may be gzip-compressed when the client accepts it.</summary>
        protected virtual bool AllowGZip => false;

        /// <summary>Answers 405 unless the request's method is one of <paramref name="methods"/> (any case).</summary>
        protected static void EnsureMethod(HttpContext context, params string[] methods)
        {
            if (!methods.Contains(context.Request.HttpMethod, StringComparer.OrdinalIgnoreCase))
                throw new HttpException(405, "Method not supported.");
        }

        /// <summary>Reads a request body as UTF-8 text (a byte order mark is honored); the body stream is left open.</summary>
        public sealed class RequestInputStreamReader : StreamReader
        {
            public RequestInputStreamReader(Stream input) : base(input, new UTF8Encoding(false), true, 4096, true)
            {
            }
        }

        protected abstract Task ProcessRequestInternalAsync(HttpContext context, LoggedResponseStream output, WrappedApiKey apiKey);

        protected sealed override async Task ProcessRequestAsync(HttpContext context)
        {
            var requestDate = DateTimeOffset.UtcNow;
            var keyText = GetKeyText(context.Request);
            var requestBody = ReadRequestBody(context.Request);

            Stream target = context.Response.OutputStream;
            GZipStream gzip = null;
            if (this.AllowGZip && (context.Request.Headers["Accept-Encoding"] ?? string.Empty).IndexOf("gzip", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                context.Response.AppendHeader("Content-Encoding", "gzip");
                target = gzip = new GZipStream(target, CompressionMode.Compress, true);
            }

            var output = new LoggedResponseStream(target);
            try
            {
                var key = string.IsNullOrEmpty(keyText) ? null : ReadKey(fetchKey?.Invoke(keyText));
                await this.ProcessRequestInternalAsync(context, output, new WrappedApiKey(keyText, key)).ConfigureAwait(false);
                output.Flush();
                gzip?.Dispose();
            }
            catch (Exception ex)
            {
                gzip?.Dispose();
                int status = ex is HttpException httpException ? httpException.GetHttpCode() : 500;
                if (status < 400)
                    status = 500;
                context.Response.ClearHeaders();
                context.Response.ClearContent();
                context.Response.StatusCode = status;
                context.Response.ContentType = "text/plain";
                var message = Encoding.UTF8.GetBytes(ex.Message ?? string.Empty);
                context.Response.OutputStream.Write(message, 0, message.Length);
                await LogAsync(context, keyText, requestDate, requestBody, message).ConfigureAwait(false);
                return;
            }

            await LogAsync(context, keyText, requestDate, requestBody, output.GetLoggedBytes()).ConfigureAwait(false);
        }

        private static async Task LogAsync(HttpContext context, string keyText, DateTimeOffset requestDate, byte[] requestBody, byte[] responseBody)
        {
            if (string.IsNullOrEmpty(keyText) || logRequestAsync == null)
                return;
            try
            {
                await logRequestAsync(new LogRequestInput
                {
                    ApiKey = keyText,
                    RequestDate = requestDate,
                    RequestUrl = context.Request.Url.PathAndQuery,
                    RequestMethod = context.Request.HttpMethod,
                    RequestIpAddress = context.Request.UserHostAddress,
                    ResponseStatusCode = context.Response.StatusCode,
                    RequestBody = requestBody,
                    ResponseBody = responseBody
                }).ConfigureAwait(false);
            }
            catch
            {
                // a request is answered even when its log entry can't be written
            }
        }

        private static string GetKeyText(HttpRequest request)
        {
            var key = request.Headers["X-ApiKey"] ?? request.QueryString["key"];
            if (string.IsNullOrEmpty(key) && request.HttpMethod == "POST" && (request.ContentType ?? string.Empty).StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
                key = request.Form["key"];
            if (string.IsNullOrEmpty(key))
            {
                var auth = request.Headers["Authorization"];
                if (auth != null && auth.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        var pair = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring(6).Trim()));
                        int colon = pair.IndexOf(':');
                        if (colon >= 0)
                            key = pair.Substring(colon + 1);
                    }
                    catch (FormatException)
                    {
                    }
                }
            }
            return string.IsNullOrEmpty(key) ? null : key;
        }

        /// <summary>The key's configuration (ApiKey_Configuration, persisted object XML) as its own type.</summary>
        private static object ReadKey(object row)
        {
            if (row == null)
                return null;
            var xml = row.GetType().GetProperty("ApiKey_Configuration")?.GetValue(row) as string;
            return string.IsNullOrEmpty(xml) ? null : Persistence.DeserializeFromPersistedObjectXml<object>(xml, true);
        }

        private static byte[] ReadRequestBody(HttpRequest request)
        {
            var input = request.InputStream;
            if (!input.CanSeek)
                return null;
            var buffer = new MemoryStream();
            input.Position = 0;
            input.CopyTo(buffer);
            input.Position = 0;
            return buffer.ToArray();
        }
    }
}
