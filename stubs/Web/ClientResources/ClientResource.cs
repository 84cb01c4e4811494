// Replacement for the outside Privobex.Web library: scripts and stylesheets a page includes,
// with their dependencies. The framework's own script (PrivobexWebScript) is served
// at /resources/PrivobexLibWeb/privobexweb.js by the ClientResourceHandler the module registers.
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Web;
using System.Web.Hosting;

namespace Privobex.Web.ClientResources
{
    public class ClientResource
    {
        public ClientResource(string path, params ClientResource[] dependencies) : this(null, path, dependencies)
        {
        }
        public ClientResource(Assembly assembly, string path, params ClientResource[] dependencies)
        {
            this.Assembly = assembly;
            this.Path = path;
            this.Dependencies = dependencies ?? new ClientResource[0];
        }

        public Assembly Assembly { get; }
        public string Path { get; }
        public IReadOnlyList<ClientResource> Dependencies { get; }

        /// <summary>The file under the web folder, else a resource embedded in the assembly.</summary>
        public Stream Open(ClientResourceManager manager)
        {
            var physical = HostingEnvironment.MapPath("~" + this.Path.Split('?')[0]);
            if (physical != null && File.Exists(physical))
                return File.OpenRead(physical);
            return ClientResourceManager.OpenEmbedded(this.Assembly ?? typeof(ClientResource).Assembly, this.Path.Split('?')[0]) ?? throw new FileNotFoundException("Client resource not found.", this.Path);
        }

        /// <summary>Writes the tag that includes the resource.</summary>
        public virtual void WriteTag(SlimHtmlTextWriter writer)
        {
        }

        public override bool Equals(object obj) => obj is ClientResource r && r.GetType() == this.GetType() && string.Equals(r.Path, this.Path, System.StringComparison.OrdinalIgnoreCase);
        public override int GetHashCode() => this.Path?.ToLowerInvariant().GetHashCode() ?? 0;
    }

    public class JavascriptResource : ClientResource
    {
        public JavascriptResource(string path, params ClientResource[] dependencies) : base(path, dependencies) { }
        public JavascriptResource(Assembly assembly, string path, params ClientResource[] dependencies) : base(assembly, path, dependencies) { }

        public override void WriteTag(SlimHtmlTextWriter writer) => writer.Write("<script type=\"text/javascript\" src=\"" + HttpUtility.HtmlAttributeEncode(this.Path) + "\"></script>");
    }

    public class StylesheetResource : ClientResource
    {
        public StylesheetResource(string path, params ClientResource[] dependencies) : base(path, dependencies) { }
        public StylesheetResource(Assembly assembly, string path, params ClientResource[] dependencies) : base(assembly, path, dependencies) { }

        public override void WriteTag(SlimHtmlTextWriter writer) => writer.Write("<link rel=\"stylesheet\" type=\"text/css\" href=\"" + HttpUtility.HtmlAttributeEncode(this.Path) + "\" />");
    }

    /// <summary>The resources a page includes, each once, dependencies first.</summary>
    public sealed class ClientResourceManager
    {
        private readonly List<ClientResource> ordered = new List<ClientResource>();
        private readonly HashSet<ClientResource> seen = new HashSet<ClientResource>();

        public IEnumerable<ClientResource> Resources => this.ordered;

        public void Include(ClientResource resource)
        {
            if (resource == null || this.seen.Contains(resource))
                return;
            this.seen.Add(resource);
            foreach (var d in resource.Dependencies)
                this.Include(d);
            this.ordered.Add(resource);
        }

        /// <summary>
        /// A resource embedded in the assembly: its manifest name ends with the path's segments
        /// joined by dots (case-insensitive).
        /// </summary>
        internal static Stream OpenEmbedded(Assembly assembly, string path)
        {
            var suffix = "." + path.Trim('/').Replace('/', '.');
            foreach (var name in assembly.GetManifestResourceNames())
            {
                if (name.EndsWith(suffix, System.StringComparison.OrdinalIgnoreCase))
                    return assembly.GetManifestResourceStream(name);
            }
            return null;
        }
    }

    /// <summary>The outside client libraries (from npm, copied to the web folder by the build).</summary>
    public static class PrivobexLibCR
    {
        public static ClientResource jquery => PrivobexLibWebCR.jquery;
        public static ClientResource knockout { get; } = new JavascriptResource("/Resources/knockout/knockout-latest.js");
        public static ClientResource jqui { get; } = new JavascriptResource("/Resources/jquery-ui/jquery-ui.min.js", PrivobexLibWebCR.jquery);
        public static ClientResource select2 { get; } = new JavascriptResource("/Resources/select2/js/select2.min.js", PrivobexLibWebCR.jquery, new StylesheetResource("/Resources/select2/css/select2.min.css"));
    }

    public static class PrivobexLibWebCR
    {
        public static ClientResource jquery { get; } = new JavascriptResource("/Resources/jquery/jquery.min.js");
        public static ClientResource knockout => PrivobexLibCR.knockout;
        /// <summary>The page framework's script: postbacks, modal dialogs and action calls.</summary>
        public static ClientResource privobexweb { get; } = new JavascriptResource(typeof(PrivobexLibWebCR).Assembly, PrivobexWebScript.Path);
    }
}
