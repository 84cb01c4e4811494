// Replacement for the outside Privobex.Web library: serves client resources (scripts,
// stylesheets, images): a file under the web folder, else a resource embedded in the assembly
// (the framework's own script among them). Nothing found: no handler.
using System;
using System.IO;
using System.Reflection;
using System.Web;
using System.Web.Hosting;
using Privobex.Web.ClientResources;

namespace Privobex.Web.Handlers
{
    public sealed class ClientResourceHandler : Handler
    {
        private readonly Assembly assembly;
        private readonly string prefix;

        public ClientResourceHandler(Assembly assembly, string prefix)
        {
            this.assembly = assembly;
            this.prefix = prefix;
        }
        public ClientResourceHandler(Assembly assembly, bool allowFiles) : this(assembly, (string)null)
        {
        }

        public override IHttpHandler GetHttpHandler(GetHandlerParams args)
        {
            if (string.Equals(args.Url, PrivobexWebScript.Path, StringComparison.OrdinalIgnoreCase))
                return new Handler(ctx => Write(ctx, "application/javascript", w => w.Write(PrivobexWebScript.Text)));

            var physical = WebFiles.Find(args.Url);
            if (physical != null)
                return new Handler(ctx => { ctx.Response.ContentType = MimeMapping.GetMimeMapping(physical); ctx.Response.TransmitFile(physical); });

            var path = this.prefix != null && args.Url.StartsWith(this.prefix, StringComparison.OrdinalIgnoreCase) ? args.Url.Substring(this.prefix.Length) : args.Url;
            var stream = ClientResourceManager.OpenEmbedded(this.assembly, path) ?? ClientResourceManager.OpenEmbedded(this.assembly, args.Url);
            if (stream == null)
                return null;
            stream.Dispose();
            return new Handler(ctx =>
            {
                ctx.Response.ContentType = MimeMapping.GetMimeMapping(args.Url);
                using (var s = ClientResourceManager.OpenEmbedded(this.assembly, path) ?? ClientResourceManager.OpenEmbedded(this.assembly, args.Url))
                    s.CopyTo(ctx.Response.OutputStream);
            });
        }

        private static void Write(HttpContext ctx, string contentType, Action<TextWriter> write)
        {
            ctx.Response.ContentType = contentType;
            write(ctx.Response.Output);
        }
    }
}
