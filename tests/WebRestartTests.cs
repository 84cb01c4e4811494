using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Privobex.Web.Server;
using Xunit;

namespace Privobex.BuildMaster.Tests
{
    /// <summary>
    /// A web application restart (HostingEnvironment.InitiateShutdown, as the proxy, availability and
    /// settings pages call it): the request that asks for it answers its page, and the integrated server
    /// answers the next requests from a new domain.
    /// </summary>
    [Collection("Database")]
    public sealed class WebRestartTests : IDisposable
    {
        private readonly string webPath = Path.Combine(Path.GetTempPath(), "bmrestarttest-" + Guid.NewGuid().ToString("N"));
        private readonly int port;
        private readonly IntegratedServer server;

        public WebRestartTests()
        {
            Directory.CreateDirectory(Path.Combine(this.webPath, "bin"));
            File.WriteAllText(Path.Combine(this.webPath, "Web.config"), "<?xml version=\"1.0\"?><configuration><system.web><compilation debug=\"true\" /><customErrors mode=\"Off\" /></system.web></configuration>");
            // domain.ashx answers its domain's id and reads the database as the pages do; with ?restart
            // it asks for a restart, as the proxy page does, and goes on reading while the domain unloads.
            File.WriteAllText(
                Path.Combine(this.webPath, "domain.ashx"),
                "<%@ WebHandler Language=\"C#\" Class=\"DomainHandler\" %>\n" +
                "public class DomainHandler : System.Web.IHttpHandler {\n" +
                "  public bool IsReusable { get { return false; } }\n" +
                "  public void ProcessRequest(System.Web.HttpContext context) {\n" +
                "    Privobex.BuildMaster.Data.DB.BuildMaster_GetCurrentDateTime(null);\n" +
                "    if (context.Request.QueryString[\"restart\"] != null) {\n" +
                "      System.Web.Hosting.HostingEnvironment.InitiateShutdown();\n" +
                "      for (int i = 0; i < 100; i++) Privobex.BuildMaster.Data.DB.BuildMaster_GetCurrentDateTime(null);\n" +
                "    }\n" +
                "    context.Response.Write(System.AppDomain.CurrentDomain.Id);\n" +
                "  }\n" +
                "}\n"
            );
            // bin/ as the build lays it out: the server's ASP.NET host and the database access.
            foreach (var assembly in Directory.GetFiles(Path.Combine(WebPageTestHelper.FindWebFolder(), "bin"), "*.dll"))
                File.Copy(assembly, Path.Combine(this.webPath, "bin", Path.GetFileName(assembly)));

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
        public void TwoRestartsInARowThenAPageAnswersFromANewDomain()
        {
            var domain = this.Get("domain.ashx");
            for (int i = 0; i < 2; i++)
            {
                Assert.Equal(domain, this.Get("domain.ashx?restart=1"));
                domain = this.GetFromNewDomain(domain);
            }
        }

        /// <summary>
        /// The page as a domain other than <paramref name="old"/> answers it. A request that meets a
        /// domain as it unloads may fail, and is made again; one that is never answered fails the test.
        /// </summary>
        private string GetFromNewDomain(string old)
        {
            var end = DateTime.UtcNow.AddSeconds(20);
            while (true)
            {
                var domain = this.TryGet("domain.ashx");
                if (domain != null && domain != old)
                    return domain;

                Assert.True(DateTime.UtcNow < end, "No new domain answered after the restart.");
                Thread.Sleep(50);
            }
        }

        private string TryGet(string path)
        {
            try
            {
                return this.Get(path);
            }
            catch (WebException ex) when (ex.Status != WebExceptionStatus.Timeout)
            {
                return null;
            }
        }

        private string Get(string path)
        {
            var request = (HttpWebRequest)WebRequest.Create($"http://localhost:{this.port}/{path}");
            request.Timeout = 20000;
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }

        public void Dispose()
        {
            this.server.Dispose();
            try
            {
                Directory.Delete(this.webPath, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
