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
            var physical = WebFiles.Find(this.Path);
            if (physical != null)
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

    /// <summary>Resources included together; it writes no tag of its own.</summary>
    public sealed class ClientResourceGroup : ClientResource
    {
        public ClientResourceGroup(params ClientResource[] resources) : base("group:" + System.Guid.NewGuid().ToString("N") + ":" + string.Join("+", System.Linq.Enumerable.Select(resources, r => r.Path)), resources)
        {
        }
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

    /// <summary>
    /// The outside client libraries (from npm, copied to the web folder by the build). The framework's
    /// own resources (PrivobexLibWebCR) derive from this class, so both names reach these; a
    /// "using static" of either brings in only the members it declares, so no name is imported twice.
    /// </summary>
    public class PrivobexLibCR
    {
        protected PrivobexLibCR()
        {
        }

        public static ClientResource jquery { get; } = new JavascriptResource("/Resources/jquery/jquery.min.js");
        public static ClientResource knockout { get; } = new JavascriptResource("/Resources/knockout/knockout-latest.js");
        public static ClientResource jqui { get; } = new JavascriptResource("/Resources/jquery-ui/jquery-ui.min.js", jquery);
        /// <summary>jQuery UI's core; the bundle from npm holds it (so it is the same script as <see cref="jqui"/>).</summary>
        public static ClientResource jqui_core => jqui;
        public static ClientResource select2 { get; } = new JavascriptResource("/Resources/select2/js/select2.min.js", jquery, new StylesheetResource("/Resources/select2/css/select2.min.css"));
        /// <summary>The jQuery timepicker (npm package "timepicker").</summary>
        public static ClientResource jquery_timepicker { get; } = new JavascriptResource("/Resources/timepicker/jquery.timepicker.min.js", jquery, new StylesheetResource("/Resources/timepicker/jquery.timepicker.min.css"));
    }

    public class PrivobexLibWebCR : PrivobexLibCR
    {
        protected PrivobexLibWebCR()
        {
        }

        /// <summary>The page framework's script: postbacks, modal dialogs and action calls.</summary>
        public static ClientResource privobexweb { get; } = new JavascriptResource(typeof(PrivobexLibWebCR).Assembly, PrivobexWebScript.Path);
        /// <summary>Action hyperlinks (links that call an action handler): the framework's script does them.</summary>
        public static ClientResource inedojq_actionhyperlink => privobexweb;
        /// <summary>The general page helpers: the framework's script does them.</summary>
        public static ClientResource AH => privobexweb;
        /// <summary>Knockout for pages whose scripts open modal dialogs (the framework's script opens them).</summary>
        public static ClientResource knockout_modal { get; } = new ClientResourceGroup(knockout, privobexweb);
        /// <summary>Knockout for pages that reorder items (they move items with buttons, so knockout is all they need).</summary>
        public static ClientResource ah_kodragdrop { get; } = new ClientResourceGroup(knockout);
        /// <summary>Dialogs in an iframe: the framework's script opens them.</summary>
        public static ClientResource inedojq_frameddialog => privobexweb;
        /// <summary>The code editor: the pages edit code in a plain text area, so it needs no script of its own.</summary>
        public static ClientResource ace { get; } = new ClientResourceGroup();
        /// <summary>The code editor's dark theme (see <see cref="ace"/>).</summary>
        public static ClientResource ace_dark_theme { get; } = new ClientResourceGroup();
    }
}
