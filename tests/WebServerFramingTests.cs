/*
 * Checks that a 100000-byte body reaches the client byte for byte, with response buffering both on
 * and off. A generated handler writes the body as 60000 bytes, then a flush, then 40000 bytes. The
 * handler file goes into the web folder set up by the class's other part. The query string carries
 * the bool as True or False, which the handler compares against "True".
 */
using System.IO;
using System.Linq;
using System.Net;
using Xunit;

namespace Privobex.BuildMaster.Tests
{
    /// <summary>The integrated server sends a body exactly as the handler wrote it, buffered or not.</summary>
    public sealed partial class WebServerTests
    {
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SendsTheBodyAsWritten(bool buffered)
        {
            File.WriteAllText(
                Path.Combine(this.webPath, "bytes.ashx"),
                "<%@ WebHandler Language=\"C#\" Class=\"Bytes\" %>\n" +
                "public class Bytes : System.Web.IHttpHandler {\n" +
                "  public bool IsReusable { get { return false; } }\n" +
                "  public void ProcessRequest(System.Web.HttpContext context) {\n" +
                "    context.Response.BufferOutput = context.Request.QueryString[\"buffered\"] == \"True\";\n" +
                "    var data = new byte[100000];\n" +
                "    for (int i = 0; i < data.Length; i++) data[i] = (byte)i;\n" +
                "    context.Response.OutputStream.Write(data, 0, 60000);\n" +
                "    context.Response.Flush();\n" +
                "    context.Response.OutputStream.Write(data, 60000, 40000);\n" +
                "  }\n" +
                "}\n"
            );

            using (var client = new WebClient())
            {
                var body = client.DownloadData($"http://localhost:{this.port}/bytes.ashx?buffered={buffered}");
                // Each byte is its index cast to byte, so values wrap every 256, and a dropped,
                // repeated or reordered chunk changes the sequence.
                Assert.Equal(Enumerable.Range(0, 100000).Select(i => (byte)i), body);
            }
        }
    }
}
