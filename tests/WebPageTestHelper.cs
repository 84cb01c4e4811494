using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Privobex.BuildMaster.Web.Security;
using Privobex.Extensibility.UserDirectories;
using Privobex.Web;
using Privobex.Web.Handlers;

namespace Privobex.BuildMaster.Tests
{
    /// <summary>
    /// Renders a page of the web application behind the licence check (DESIGN.md, "Licence, and tests
    /// behind it"): it builds an HttpContext for a URL (a GET, or a POST of form values), signs a user
    /// in as the HTTP module would, gets the handler from BuildMasterPageFreeHandler as a request does,
    /// calls it and returns what it wrote.
    /// </summary>
    internal static class WebPageTestHelper
    {
        public const string WebAssemblyName = "Privobex.BuildMaster.Web.WebApplication";

        public static readonly Assembly WebAssembly = Assembly.Load(WebAssemblyName);

        private static readonly Lazy<Handler> pageFree = new Lazy<Handler>(() =>
        {
            // This test domain stands for the web application's domain over out/web, so that what
            // System.Web reads from there (Web.config, the forms sign-in) is found.
            var web = FindWebFolder() ?? throw new InvalidOperationException("The web folder (out/web) was not found; build the solution first.");
            WebFiles.Root = web;
            if (HttpRuntime.AppDomainAppPath == null)
            {
                AppDomain.CurrentDomain.SetData(".appPath", web.TrimEnd('/') + "/");
                AppDomain.CurrentDomain.SetData(".appVPath", "/");
                AppDomain.CurrentDomain.SetData(".hostingVirtualPath", "/");
                AppDomain.CurrentDomain.SetData(".hostingInstallDir", Path.GetDirectoryName(typeof(object).Assembly.Location));
            }
            PrivobexLib.ApplicationName = "BuildMaster";
            // This domain reads no Web.config: posted values are checked for markup as out/web/Web.config's httpRuntime says.
            var validationMode = System.Xml.Linq.XDocument.Load(Path.Combine(web, "Web.config")).Descendants("httpRuntime").FirstOrDefault()?.Attribute("requestValidationMode")?.Value;
            typeof(HttpRequest).GetField("validateRequestNewMode", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, validationMode == null || new Version(validationMode) >= new Version(4, 0));
            DynamicHttpHandling.AddDelegateHandlingAssembly(WebAssembly);
            var type = WebAssembly.GetType(WebAssemblyName + ".PageFree.BuildMasterPageFreeHandler", true);
            return (Handler)Activator.CreateInstance(type, WebAssembly);
        });

        public static WebPageResponse Get(string url, string userName = "Admin") => Request("GET", url, null, userName);

        public static WebPageResponse Post(string url, IEnumerable<KeyValuePair<string, string>> form, string userName = "Admin") => Request("POST", url, form, userName);

        public static KeyValuePair<string, string> Value(string name, string value) => new KeyValuePair<string, string>(name, value);

        /// <summary>
        /// Posts the page back as a click of the button whose text is <paramref name="buttonText"/>:
        /// the page is read first (GET) for the names of its inputs, which get <paramref name="values"/>
        /// in the order they appear (inputs beyond the given values keep the value the page wrote).
        /// </summary>
        public static WebPageResponse PostBack(string url, string buttonText, string userName = "Admin", params string[] values)
        {
            var page = Get(url, userName);
            var form = page.Inputs.ToList();
            for (int i = 0; i < values.Length && i < form.Count; i++)
                form[i] = new KeyValuePair<string, string>(form[i].Key, values[i]);
            form.Add(new KeyValuePair<string, string>("__postback", page.GetButtonId(buttonText)));
            return Post(url, form, userName);
        }

        /// <summary>The URL of an [AjaxMethod] method of a web application type (named below the assembly's namespace).</summary>
        public static string Ajax(string type, string method) => DynamicHttpHandling.DelegateUrlPrefix + WebAssemblyName + "/" + WebAssemblyName + "." + type + "/" + method;

        /// <summary>The handler BuildMasterPageFreeHandler (or, for an [AjaxMethod] URL, the handler factory) picks for a GET of the URL; null when none.</summary>
        public static IHttpHandler GetHandler(string url)
        {
            var context = CreateContext("GET", url, null, out _);
            try
            {
                return FindHandler(url, context);
            }
            finally
            {
                EndContext();
            }
        }

        public static WebPageResponse Request(string method, string url, IEnumerable<KeyValuePair<string, string>> form, string userName)
        {
            var context = CreateContext(method, url, form, out var worker);
            try
            {
                SignIn(context, userName);

                var handler = FindHandler(url, context);
                if (handler == null)
                    return new WebPageResponse(null, 404, null, string.Empty, context);

                // the check the HTTP module makes of a handler that checks privileges itself
                (handler as IPrivilegesValidator)?.ValidatePrivileges();

                if (handler is HttpTaskAsyncHandler taskHandler)
                {
                    taskHandler.ProcessRequestAsync(context).GetAwaiter().GetResult();
                }
                else if (handler is IHttpAsyncHandler asyncHandler)
                {
                    var result = asyncHandler.BeginProcessRequest(context, null, null);
                    result.AsyncWaitHandle.WaitOne();
                    asyncHandler.EndProcessRequest(result);
                }
                else
                {
                    handler.ProcessRequest(context);
                }

                context.Response.Flush();
                var body = Encoding.UTF8.GetString(worker.Output.ToArray());
                return new WebPageResponse(handler, worker.Status ?? context.Response.StatusCode, context.Response.RedirectLocation ?? worker.Location, body, context);
            }
            finally
            {
                EndContext();
            }
        }

        /// <summary>[AjaxMethod] calls are answered by the handler factory; every other URL by the pages.</summary>
        private static IHttpHandler FindHandler(string url, HttpContext context)
        {
            var args = new GetHandlerParams(context);
            return url.StartsWith(DynamicHttpHandling.DelegateUrlPrefix, StringComparison.OrdinalIgnoreCase)
                ? DynamicHttpHandling.GetHandler(args)
                : pageFree.Value.GetHttpHandler(args);
        }

        private static HttpContext CreateContext(string method, string url, IEnumerable<KeyValuePair<string, string>> form, out TestWorkerRequest worker)
        {
            _ = pageFree.Value;
            var parts = url.Split(new[] { '?' }, 2);
            byte[] body = null;
            if (form != null)
                body = Encoding.UTF8.GetBytes(string.Join("&", form.Select(f => HttpUtility.UrlEncode(f.Key) + "=" + HttpUtility.UrlEncode(f.Value ?? string.Empty))));

            worker = new TestWorkerRequest(method, parts[0], parts.Length > 1 ? parts[1] : string.Empty, body);
            var context = new HttpContext(worker);
            HttpContext.Current = context;
            return context;
        }

        private static void EndContext()
        {
            HttpContext.Current = null;
            CallContext.FreeNamedDataSlot("c");
        }

        /// <summary>Signs the user in as the module does from the sign-in cookie; null for a signed-out user.</summary>
        private static void SignIn(HttpContext context, string userName)
        {
            if (userName == null)
            {
                WebUserContext.SetUser(UserDirectory.AnonymousUser);
                return;
            }

            var user = WebUserContext.CurrentUserDirectory.TryGetUser(userName) ?? throw new InvalidOperationException("User " + userName + " is not in the user directory.");
            context.User = new GenericPrincipal(new GenericIdentity(user.Name, "Forms"), new string[0]);
            WebUserContext.SetUser(user);
        }

        /// <summary>The web folder the build lays out (out/web), found above the tests' folder.</summary>
        internal static string FindWebFolder()
        {
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            {
                var web = Path.Combine(dir.FullName, "out", "web");
                if (File.Exists(Path.Combine(web, "Web.config")))
                    return web;
            }
            return null;
        }

        /// <summary>A request made in memory; what the response writes is kept in <see cref="Output"/>.</summary>
        private sealed class TestWorkerRequest : HttpWorkerRequest
        {
            private readonly string method;
            private readonly string path;
            private readonly string query;
            private readonly byte[] body;

            public TestWorkerRequest(string method, string path, string query, byte[] body)
            {
                this.method = method;
                this.path = path;
                this.query = query ?? string.Empty;
                this.body = body ?? new byte[0];
            }

            public MemoryStream Output { get; } = new MemoryStream();
            public int? Status { get; private set; }
            public string Location { get; private set; }

            public override string GetUriPath() => this.path;
            public override string GetQueryString() => this.query;
            public override string GetRawUrl() => this.query.Length > 0 ? this.path + "?" + this.query : this.path;
            public override string GetHttpVerbName() => this.method;
            public override string GetHttpVersion() => "HTTP/1.0";
            public override string GetRemoteAddress() => "127.0.0.1";
            public override int GetRemotePort() => 50000;
            public override string GetLocalAddress() => "127.0.0.1";
            public override int GetLocalPort() => 8622;
            public override string GetServerName() => "localhost";
            public override string GetAppPath() => "/";
            public override string GetAppPathTranslated() => HttpRuntime.AppDomainAppPath;
            public override string MapPath(string virtualPath) => Path.Combine(HttpRuntime.AppDomainAppPath, (virtualPath ?? string.Empty).TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
            public override string GetFilePath() => this.path;

            public override string GetKnownRequestHeader(int index)
            {
                if (index == HeaderHost)
                    return "localhost:8622";
                if (this.method == "POST" && index == HeaderContentType)
                    return "application/x-www-form-urlencoded";
                if (this.method == "POST" && index == HeaderContentLength)
                    return this.body.Length.ToString();
                return null;
            }

            public override byte[] GetPreloadedEntityBody() => this.body;
            public override int GetPreloadedEntityBodyLength() => this.body.Length;
            public override int GetTotalEntityBodyLength() => this.body.Length;
            public override bool IsEntireEntityBodyIsPreloaded() => true;
            public override int ReadEntityBody(byte[] buffer, int size) => 0;

            public override void SendStatus(int statusCode, string statusDescription) => this.Status = statusCode;
            public override void SendKnownResponseHeader(int index, string value)
            {
                if (index == HeaderLocation)
                    this.Location = value;
            }
            public override void SendUnknownResponseHeader(string name, string value)
            {
            }
            public override void SendResponseFromMemory(byte[] data, int length) => this.Output.Write(data, 0, length);
            public override void SendResponseFromFile(string filename, long offset, long length)
            {
                using (var file = File.OpenRead(filename))
                {
                    file.Position = offset;
                    var buffer = new byte[length];
                    int read = file.Read(buffer, 0, buffer.Length);
                    this.Output.Write(buffer, 0, read);
                }
            }
            public override void SendResponseFromFile(IntPtr handle, long offset, long length)
            {
            }
            public override void FlushResponse(bool finalFlush)
            {
            }
            public override void EndOfRequest()
            {
            }
        }
    }

    /// <summary>What a page wrote: its status, the redirect (if any), and the HTML or JSON.</summary>
    internal sealed class WebPageResponse
    {
        public WebPageResponse(IHttpHandler handler, int statusCode, string redirectLocation, string body, HttpContext context)
        {
            this.Handler = handler;
            this.StatusCode = statusCode;
            this.RedirectLocation = redirectLocation;
            this.Body = body;
            this.Context = context;
        }

        public IHttpHandler Handler { get; }
        public int StatusCode { get; }
        public string RedirectLocation { get; }
        public string Body { get; }
        public HttpContext Context { get; }

        /// <summary>The body with HTML entities decoded, for looking for text.</summary>
        public string Text => HttpUtility.HtmlDecode(this.Body);

        /// <summary>The page's inputs (input, textarea, select) by name, in document order, with their values.</summary>
        public IEnumerable<KeyValuePair<string, string>> Inputs
        {
            get
            {
                foreach (Match m in Regex.Matches(this.Body, "<(input|textarea|select)\\b([^>]*)>(?:([^<]*)</textarea>)?", RegexOptions.IgnoreCase))
                {
                    var attributes = m.Groups[2].Value;
                    var name = Attribute(attributes, "name");
                    if (name == null || name == "__postback")
                        continue;
                    var type = Attribute(attributes, "type");
                    if (type == "checkbox" && Attribute(attributes, "checked") == null)
                        continue;
                    var value = m.Groups[1].Value.Equals("textarea", StringComparison.OrdinalIgnoreCase) ? HttpUtility.HtmlDecode(m.Groups[3].Value) : Attribute(attributes, "value");
                    yield return new KeyValuePair<string, string>(name, value ?? string.Empty);
                }
            }
        }

        /// <summary>The id of the postback button whose text is <paramref name="text"/>.</summary>
        public string GetButtonId(string text)
        {
            foreach (Match m in Regex.Matches(this.Body, "<a\\b([^>]*)>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                var call = Regex.Match(m.Groups[1].Value, "PrivobexWeb\\.postBack\\(&#39;([^&]+)&#39;\\)|PrivobexWeb\\.postBack\\('([^']+)'\\)");
                if (call.Success && HttpUtility.HtmlDecode(m.Groups[2].Value).Trim() == text)
                    return call.Groups[1].Success ? call.Groups[1].Value : call.Groups[2].Value;
            }
            throw new InvalidOperationException("The page has no postback button \"" + text + "\".");
        }

        private static string Attribute(string attributes, string name)
        {
            var m = Regex.Match(attributes, "\\b" + name + "=\"([^\"]*)\"", RegexOptions.IgnoreCase);
            return m.Success ? HttpUtility.HtmlDecode(m.Groups[1].Value) : null;
        }
    }
}
