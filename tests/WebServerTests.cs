/*
 * Starts an integrated web server on a free loopback port over a temporary web folder, then runs
 * checks against it. It must serve a static file, relay a POST's query value, form field and
 * custom header to a generated handler and back, and answer 404 for a missing path. The
 * constructor builds the folder and starts the server before each test, and Dispose stops the
 * server and then deletes the folder. The class's other part adds its own handler file to the same
 * folder and requests it on the same port.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Privobex.Web.Server;
using Xunit;

namespace Privobex.BuildMaster.Tests
{
    public sealed partial class WebServerTests : IDisposable
    {
        private readonly string webPath = Path.Combine(Path.GetTempPath(), "bmwebtest-" + Guid.NewGuid().ToString("N"));
        private readonly int port;
        private readonly IntegratedServer server;

        public WebServerTests()
        {
            // A web folder as the build lays out out/web: Web.config, static files and bin/ with the
            // assembly of the server's ASP.NET host.
            Directory.CreateDirectory(Path.Combine(this.webPath, "bin"));
            File.WriteAllText(Path.Combine(this.webPath, "Web.config"), "<?xml version=\"1.0\"?><configuration><system.web><compilation debug=\"true\" /><customErrors mode=\"Off\" /></system.web></configuration>");
            File.WriteAllText(Path.Combine(this.webPath, "hello.html"), "<p>hello</p>");
            File.WriteAllText(
                Path.Combine(this.webPath, "echo.ashx"),
                "<%@ WebHandler Language=\"C#\" Class=\"Echo\" %>\n" +
                "public class Echo : System.Web.IHttpHandler {\n" +
                "  public bool IsReusable { get { return false; } }\n" +
                "  public void ProcessRequest(System.Web.HttpContext context) {\n" +
                "    context.Response.AppendHeader(\"X-Echo\", context.Request.Headers[\"X-Test\"]);\n" +
                "    context.Response.Write(context.Request.HttpMethod + \" \" + context.Request.QueryString[\"q\"] + \" \" + context.Request.Form[\"name\"]);\n" +
                "  }\n" +
                "}\n"
            );
            // Location gives the file path of the loaded assembly, so the copy in bin is the same
            // build the test runs against.
            var assembly = typeof(IntegratedServer).Assembly.Location;
            File.Copy(assembly, Path.Combine(this.webPath, "bin", Path.GetFileName(assembly)));

            // Binding port 0 lets the operating system choose a free port. The listener is stopped
            // right away so the server can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            this.port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var config = new WebServerConfiguration { VirtualPath = "/", PhysicalPath = this.webPath };
            config.Prefixes.Add(WebServerConfiguration.WebServerPrefix.Parse($"http://localhost:{this.port}/"));
            this.server = IntegratedServer.Create(config);
            this.server.Start();
        }

        [Fact]
        public void ServesStaticFile()
        {
            using (var client = new WebClient())
            {
                Assert.Equal("<p>hello</p>", client.DownloadString($"http://localhost:{this.port}/hello.html"));
            }
        }

        [Fact]
        public void RelaysPostBodyAndHeaders()
        {
            using (var client = new WebClient())
            {
                client.Headers["X-Test"] = "abc";
                // UploadValues sends a form-encoded POST, so the handler reads "a b" from Form and
                // answers with the method, q and name joined by spaces.
                var body = client.UploadValues($"http://localhost:{this.port}/echo.ashx?q=1", new NameValueCollection { ["name"] = "a b" });
                Assert.Equal("POST 1 a b", System.Text.Encoding.UTF8.GetString(body));
                Assert.Equal("abc", client.ResponseHeaders["X-Echo"]);
            }

            var request = (HttpWebRequest)WebRequest.Create($"http://localhost:{this.port}/missing");
            var ex = Assert.Throws<WebException>(() => request.GetResponse());
            // GetResponse throws a WebException for a 404, so the status code is read from the
            // response carried by the exception.
            Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)ex.Response).StatusCode);
        }

        public void Dispose()
        {
            this.server.Dispose();
            try
            {
                // An IOException while deleting is swallowed so cleanup cannot fail the test, and
                // the folder then stays in the temp directory.
                Directory.Delete(this.webPath, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
