/*
 * Serves a reference page that lists every variable function and operation component the
 * extensions manager knows about. A normal request renders that list as HTML with jQuery UI
 * dialogs; a request whose path ends in ".zip" gets a downloadable archive instead. Both paths
 * start from GetAllExtensibleItems, which passes the component types to the subclass's
 * EnumerateExtensibleItems, and both group the items by case-insensitive category. The zip path
 * keeps only a fixed set of assemblies and writes a metadata.json, nested folder entries, a JSON
 * index per level and one HTML file per item. The nested item classes read their display data from
 * reflection attributes in their constructors, so their properties are fixed once built.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.IO.Compression;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Web.Security;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.Extensibility.VariableFunctions;
using Privobex.ExecutionEngine.Mapping;
using Privobex.IO;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.ClientResources;

#nullable disable

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Reference
{
    /// <summary>
    /// Base class for displaying API documentation in BuildMaster.
    /// </summary>
    internal abstract class ExtensibleReferencePageBase : BuildMasterSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Matches any whitespace or slash character; EscapeUrl replaces each match with its own
        /// hyphen, so "build / deploy" becomes "build---deploy".
        /// </summary>
        private static readonly LazyRegex UrlReplaceRegex = new ("[\\s/]", RegexOptions.Compiled | RegexOptions.Singleline);

        /// <summary>
        /// Read once from the assembly's product attribute and empty when the attribute is absent;
        /// it is used in archive paths and lowercased in slugs.
        /// </summary>
        private static string ProductName { get; } = typeof(ExtensibleReferencePageBase).Assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? string.Empty;

        /// <summary>
        /// Segment used in item slugs and in relative links on the web index.
        /// </summary>
        protected abstract string TypeCategory { get; }

        public override async Task ProcessRequestAsync(HttpContext context)
        {
            // The archive is built completely into a temporary stream before anything is sent. The
            // stream is then rewound to position 0, because TransmitStreamAsync reads from the
            // current position and would otherwise send nothing.
            if (context.Request.Path.EndsWith(".zip"))
            {
                using (var tempStream = new TemporaryStream())
                {
                    this.WriteZip(tempStream);
                    tempStream.Position = 0;

                    // The download file name is the last segment of the request path.
                    await context.Response.TransmitStreamAsync(tempStream, PathEx.GetFileName(context.Request.Path), "application/zip");
                }
            }
            else
            {
                await base.ProcessRequestAsync(context);
            }
        }

        protected override void CreateChildControls()
        {
            // jQuery UI provides the .dialog() calls used by the script below.
            this.IncludeClientResource(PrivobexLibWebCR.jqui);

            // Turns each item's hidden content div into a modal dialog 100 px smaller than the
            // window, titled from the link's title attribute. Clicking the link opens the dialog
            // and returns false to stop navigation. The resize handler resizes every dialog and
            // runs once at load. The style block hides content until it is opened and hides any h1
            // inside it.
            this.HeadContent.Add(new RenderJQueryDocReadyDelegator((w) =>
            {
                w.WriteLine(@"
$('.doc-item-link').each(function(idx, el){ 
  var $li = $(el).parent();
  var $content = $('.doc-item-content', $li);
  var $dialog = $content.dialog({autoOpen: false,minWidth: $(window).width() - 100, height:$(window).height() - 100, modal: true, resizable:true, title: this.title });
  $(el).click(function(){ $dialog.dialog('open'); return false; })
});
$(window).resize(function () {
   $('.ui-dialog').css({
        'width': $(window).width() - 100,
        'height': $(window).height() - 100,
        'left': '0px',
        'top':'0px'
   });
}).resize();
                    ");
            }), new StyleBlock(".doc-item-content { display: none; } .doc-item-content h1 { display:none; }"));

            // Only an exact path-and-query match with the operations listing URL selects the
            // Operations tab; any other URL, including one with extra query parameters, shows
            // Functions.
            var selectedTab = this.Context.Request.Url.PathAndQuery == Operations.OperationsListingPage.BuildUrl()
                ? ReferenceTabs.SelectedTab.Operations
                : ReferenceTabs.SelectedTab.Functions;

            // The index is built with zip set to false, so each entry also embeds the full item
            // content that the dialog script opens.
            this.MainContent.Add(
                new ReferenceBanner(selectedTab == ReferenceTabs.SelectedTab.Operations ? "Operations" : "Functions"),
                new ContentContainer(
                    new ReferenceTabs(selectedTab),
                    BuildAllItemsIndexElement(this.GetAllExtensibleItems(), false)
                )
            );
        }

        private void WriteZip(Stream outputStream)
        {
            // Assembly names are compared ignoring case. Only items whose type comes from one of
            // these assemblies are exported, so components from any other assembly are left out of
            // the archive.
            var builtIn = new HashSet<string>(new[] {
                    "BuildMasterExtensions",
                    "Windows",
                    "Linux",
                    "PrivobexCore",
                    "Scripting",
                    "Git",
                    "GitHub",
                    "NuGet",
                    "Jira",
                    "DotNet"}, 
                StringComparer.OrdinalIgnoreCase
            );

            // Sorting by name here sets the item order inside each category folder, because
            // GroupBy below keeps the source order within each group.
            var allDocItems = this.GetAllExtensibleItems()
                .Where(c => builtIn.Contains(c.Type.Assembly.GetName().Name))
                .OrderBy(c => c.Category)
                .ThenBy(c => c.Name)
                .ToList();

            // For example, product "P" and title "Operations" give "v1/P/Reference/Operations/".
            var basePath = "v1/" + ProductName + "/Reference/" + this.Title + "/";

            // leaveOpen is true so outputStream stays usable after the archive is disposed, which
            // ProcessRequestAsync needs in order to rewind and send it. Disposing the archive
            // writes its central directory.
            using (var zip = new ZipArchive(outputStream, ZipArchiveMode.Create, true))
            {
                // Names ending in "/" create directory entries; each folder level is added before
                // any files beneath it.
                zip.CreateEntry("Media/");

                WriteMetadata(zip);

                zip.CreateEntry("v1/");
                zip.CreateEntry("v1/" + ProductName + "/");
                zip.CreateEntry("v1/" + ProductName + "/Reference/");
                zip.CreateEntry(basePath);

                // The top-level index embeds the whole item list as HTML content.
                using (var indexStream = zip.CreateEntry(basePath + this.Title + "_Metadata.json").Open())
                using (var indexWriter = new StreamWriter(indexStream, PrivobexLib.UTF8Encoding))
                    WriteIndex(indexWriter, this.Title, this.GetIndexHtml(allDocItems), this.TypeCategory == "functions" ? 1 : 2, ProductName.ToLowerInvariant() + "-reference-" + this.TypeCategory, 1, "html");

                var categories = allDocItems
                    .GroupBy(i => i.Category)
                    .OrderBy(g => g.Key);

                int catOrder = 1;
                foreach (var cat in categories)
                {
                    // cat.Key.ToString() returns the display text, so folder names keep the
                    // category's spacing and case, while file names use the escaped UrlCategory.
                    var catPath = basePath + cat.Key.ToString() + "/";
                    zip.CreateEntry(catPath);

                    // A category index carries no content and declares markdown as its content
                    // type.
                    using (var catStream = new StreamWriter(zip.CreateEntry($"{basePath}{cat.Key}/{cat.Key}_Metadata.json").Open(), PrivobexLib.UTF8Encoding))
                    {
                        WriteIndex(catStream, cat.Key.Category, null, catOrder, ProductName.ToLowerInvariant() + "-reference-" + this.TypeCategory + "-" + cat.Key.UrlCategory, 0, "md");

                        foreach (var item in cat)
                        {
                            // Each file name is the item's Slug plus ".html". For example,
                            // TypeCategory "operations", category "HTTP" and name "Get Http" give
                            // "...-reference-operations-http-get-http.html". Formatting is
                            // disabled so the written HTML stays exactly as emitted.
                            using (var writer = new SlimHtmlTextWriter(new StreamWriter(zip.CreateEntry(catPath + ProductName.ToLowerInvariant() + "-reference-" + this.TypeCategory + "-" + item.Category.UrlCategory + "-" + item.UrlName + ".html").Open(), PrivobexLib.UTF8Encoding)) { DisableFormatting = true })
                            {
                                // The metadata comment and notice must precede the body, because
                                // the header block is read from the top of the file.
                                WriteHtmlItemFileHeader(writer, item);
                                item.WriteHtml(writer, allDocItems);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Produces the top-level index HTML: the version notice, then the list in zip mode, where
        /// links use slugs and no dialog content is embedded. The writer is disposed before sw is
        /// read so that its output is flushed.
        /// </summary>
        private string GetIndexHtml(IList<ExtensibleItem> allDocItems)
        {
            using (var sw = new StringWriter())
            {
                using (var writer = new SlimHtmlTextWriter(sw) { DisableFormatting = true })
                {
                    WriteGeneratedMessage(writer);

                    var control = BuildAllItemsIndexElement(allDocItems, true);
                    control.WriteHtml(writer);
                }

                return sw.ToString();
            }
        }
        /// <summary>
        /// Function types are listed before operation types, and EnumerateExtensibleItems decides
        /// which of them become items. The result is materialized so that callers can enumerate it
        /// repeatedly without running reflection again.
        /// </summary>
        private IList<ExtensibleItem> GetAllExtensibleItems()
        {
            var functions = ExtensionsManager
                .GetComponentsByBaseClass<VariableFunction>()
                .Select(c => c.ComponentType);

            var operations = ExtensionsManager
                .GetComponentsByBaseClass<Operation>()
                .Select(c => c.ComponentType);

            var allItems = this.EnumerateExtensibleItems(functions.Concat(operations)).ToList();
            return allItems;
        }

        /// <summary>
        /// Writes the archive-level metadata.json with a single export version "v1" in language
        /// "en". Fields with no value are written as explicit JSON nulls.
        /// </summary>
        private static void WriteMetadata(ZipArchive zip)
        {
            using (var metadataJson = new JsonTextWriter(new StreamWriter(zip.CreateEntry("metadata.json").Open(), PrivobexLib.UTF8Encoding)))
            {
                metadataJson.WriteStartObject();
                    metadataJson.WritePropertyName("ProjectId"); metadataJson.WriteNull();
                    metadataJson.WritePropertyName("ProjectName"); metadataJson.WriteNull();
                    metadataJson.WritePropertyName("Source"); metadataJson.WriteValue("Document360");
                    metadataJson.WritePropertyName("ImagesPath"); metadataJson.WriteValue(string.Empty);
                    metadataJson.WritePropertyName("Platform"); metadataJson.WriteNull();
                    metadataJson.WritePropertyName("URLRewriteRules"); metadataJson.WriteNull();
                    metadataJson.WritePropertyName("IsMultiLanguageContent"); metadataJson.WriteValue(false);
                    metadataJson.WritePropertyName("ExportVersions"); metadataJson.WriteStartArray();
                        metadataJson.WriteStartObject();
                            metadataJson.WritePropertyName("Slug"); metadataJson.WriteValue("v1");
                            metadataJson.WritePropertyName("Languages"); metadataJson.WriteStartArray();
                                metadataJson.WriteValue("en");
                            metadataJson.WriteEndArray();
                        metadataJson.WriteEndObject();
                    metadataJson.WriteEndArray();
                metadataJson.WriteEndObject();
            }
        }
        /// <summary>
        /// Writes one index object with a name, a single English language entry built from title,
        /// slug, content type and content (a null content becomes JSON null), and a category type.
        /// Disposing the JsonTextWriter also closes the passed writer, because Newtonsoft's
        /// CloseOutput defaults to true, so callers must not write to it afterwards.
        /// </summary>
        private static void WriteIndex(TextWriter writer, string title, string content, int order, string slug, int categoryType, string contentType)
        {

            using (var indexJson = new JsonTextWriter(writer))
            {
                indexJson.WriteStartObject();
                    indexJson.WritePropertyName("Order"); indexJson.WriteValue(1);
                    indexJson.WritePropertyName("Name"); indexJson.WriteValue(title);
                    indexJson.WritePropertyName("Icon"); indexJson.WriteNull();
                    indexJson.WritePropertyName("Languages");
                indexJson.WriteStartArray();
                    indexJson.WriteStartObject();
                        indexJson.WritePropertyName("Code"); indexJson.WriteValue("en");
                        indexJson.WritePropertyName("Title"); indexJson.WriteValue(title);
                        indexJson.WritePropertyName("Slug"); indexJson.WriteValue(slug);
                        indexJson.WritePropertyName("ContentType"); indexJson.WriteValue(contentType);
                        indexJson.WritePropertyName("Content"); indexJson.WriteValue(content);
                        indexJson.WritePropertyName("OriginalURI"); indexJson.WriteValue("https://docs.vendor.example/" + slug);
                    indexJson.WriteEndObject();
                indexJson.WriteEndArray();
                    indexJson.WritePropertyName("CategoryType"); indexJson.WriteValue(categoryType);
                indexJson.WriteEndObject();
            }
        }
        /// <summary>
        /// Groups items by case-insensitive category, orders the groups by category and the items
        /// by name, and emits an H2, whose ID is the category text, followed by a list for each
        /// group. The heading takes the spelling of the group key. When zip is false, each entry
        /// also gets a hidden div.doc-item-content that holds the full item control for the dialog
        /// script.
        /// </summary>
        private static ISimpleControl BuildAllItemsIndexElement(IList<ExtensibleItem> allDocItems, bool zip)
        {
            var groups = allDocItems
                .GroupBy(d => d.Category)
                .OrderBy(g => g.Key)
                .Select(g => (g.Key.Category, Items: g.OrderBy(i => i.Name)));

            var ul = new Div { Class = "extensible-items-container" };

            foreach (var category in groups)
            {
                var categoriesUl = new Ul();

                foreach (var text in category.Items)
                {
                    var li = new Li(text.ToIndexControl(zip));
                    if (!zip)
                        li.Controls.Add(new Div(text.ToControl(allDocItems)) { Class = "doc-item-content"});

                    categoriesUl.Controls.Add(li);
                }

                ul.Controls.Add(new H2(category.Category) { ID = category.Category }, categoriesUl);
            }

            return ul;
        }
        /// <summary>
        /// Writes an HTML comment block with title and slug lines ahead of the notice; this gives
        /// each exported file its own metadata.
        /// </summary>
        private static void WriteHtmlItemFileHeader(SlimHtmlTextWriter writer, ExtensibleItem item)
        {
            writer.WriteLine("<!-- ## Metadata_Start");
            writer.WriteLine("## title: " + item.Title);
            writer.WriteLine("## original-url : " + item.Slug);
            writer.WriteLine("## Metadata_End -->");
            WriteGeneratedMessage(writer);
        }
        /// <summary>
        /// Writes section.infoBox &gt; div.content containing a notice with the assembly version to
        /// three parts, for example "7.0.3". WriteEncodedText HTML-encodes characters such as
        /// "&gt;".
        /// </summary>
        private static void WriteGeneratedMessage(SlimHtmlTextWriter writer)
        {
            writer.WriteStartTag("section");
            writer.WriteAttribute("class", "infoBox");

            writer.WriteStartTag("div");
            writer.WriteAttribute("class", "content");

            writer.WriteEncodedText("This is generated from the built in components of BuildMaster " + typeof(ExtensibleReferencePageBase).Assembly.GetName().Version.ToString(3) + ", and may be different than what you have installed (especially if you have extensions); go to [User Icon] -> Documentation within your BuildMaster instance to see exactly what operations are available.");

            writer.WriteEndTag();
            writer.WriteEndTag();
        }
        /// <summary>
        /// Lowercases the text, turns each whitespace or slash into "-", then escapes any remaining
        /// characters not allowed in a URI. For example, "Get HTTP" becomes "get-http", and null
        /// stays null.
        /// </summary>
        private static string EscapeUrl(string s)
        {
            if (s == null)
                return null;

            return Uri.EscapeUriString(UrlReplaceRegex.Replace(s.ToLowerInvariant(), "-"));
        }

        abstract protected IEnumerable<ExtensibleItem> EnumerateExtensibleItems(IEnumerable<Type> types);
        abstract protected Element BuildItemReferenceElement();

        void IPrivilegesValidator.ValidatePrivileges() { }

        /// <summary>
        /// Describes one component type using the attributes declared on it; every property is set
        /// once in the constructor.
        /// </summary>
        protected abstract class ExtensibleItem
        {
            public abstract string TypeCategory { get; }

            protected ExtensibleItem(Type type)
            {
                // The name comes from DisplayName, falling back to the first ScriptAlias. When no
                // name is found, or the type is marked Undisclosed, only Name and Uninclused are
                // set, and every other property stays null or default, including Category and
                // Type. Code that reads those properties must check Uninclused first.
                this.Name = type.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName
                    ?? type.GetCustomAttribute<ScriptAliasAttribute>()?.Alias;

                if (string.IsNullOrEmpty(this.Name) || type.GetCustomAttribute<UndisclosedAttribute>() != null)
                {
                    this.Uninclused = true;
                    return;
                }

                this.Description = type.GetCustomAttribute<DescriptionAttribute>()?.Description;
                this.Namespace = ScriptNamespaceAttribute.GetScriptNamespace(type, true);
                this.Aliases = type.GetCustomAttributes<ScriptAliasAttribute>().Select(a => a.Alias).ToList();
                this.Deprecated = type.GetCustomAttribute<DeprecatedInVersionAttribute>()?.DeprecatedVersion;
                this.ExampleText = type.GetCustomAttribute<ExampleAttribute>()?.Text;
                this.Notes = type.GetCustomAttributes<NoteAttribute>().ToList();
                this.SeeAlso = type.GetCustomAttributes<SeeAlsoAttribute>().ToList();
                this.Tags = type.GetCustomAttributes<TagAttribute>().Select(t => t.Tag).ToList();
                // Only the first tag, after TagTransform, chooses the category; a type with no
                // tags falls into "General".
                this.Category = new ExtensibleItemCategory(this.Tags.Select(TagTransform).FirstOrDefault() ?? "General");
                this.DefaultProperty = type.GetCustomAttribute<DefaultPropertyAttribute>()?.Name;
                this.CustomArgumentMapper = type.ImplementsInterface(typeof(ICustomArgumentMapper));
                this.Type = type;
            }

            public string Name { get; }
            public string Description { get; }
            public string Namespace { get; }
            public IList<string> Aliases { get; }
            public string DefaultProperty { get; }
            public Version Deprecated { get; }
            public string ExampleText { get; }
            public IList<NoteAttribute> Notes { get; }
            public IList<SeeAlsoAttribute> SeeAlso { get; }
            public IList<string> Tags { get; }
            public bool CustomArgumentMapper { get; }
            public Type Type { get; }
            public virtual string Title => this.Name;
            /// <summary>
            /// Null when Name is null, since EscapeUrl passes null through.
            /// </summary>
            public string UrlName => EscapeUrl(this.Name);
            public ExtensibleItemCategory Category { get; }
            /// <summary>
            /// For example, category "HTTP" and name "Get Http" give "http/get-http".
            /// </summary>
            public string RelativeUrl => this.Category.UrlCategory + "/" + this.UrlName;
            public string Slug => ProductName.ToLowerInvariant() + "-reference-" + this.TypeCategory + "-" + this.Category.UrlCategory + "-" + this.UrlName;

            protected bool Uninclused { get; }

            /// <summary>
            /// In zip mode the link target is the bare slug. Otherwise it is TypeCategory plus "/"
            /// plus RelativeUrl, for example "operations/http/get-http". The title attribute
            /// carries the name, which the dialog script uses as the dialog title.
            /// </summary>
            public virtual ISimpleControl ToIndexControl(bool zip) => new SimplePageControl
            {
                new A(zip ? Slug : this.TypeCategory +"/" + this.RelativeUrl, this.Name) { Class = "doc-item-link", Attributes = { ["title"] = this.Name } },
                " - ",
                new Span(this.Description ?? "(no description)")
            };

            public void WriteHtml(SlimHtmlTextWriter writer, IList<ExtensibleItem> allItems)
            {
                this.ToControl(allItems).WriteHtml(writer);
            }

            public abstract ISimpleControl ToControl(IList<ExtensibleItem> allItems);

            /// <summary>
            /// Matches a hyphen followed by a lowercase ASCII letter and captures the letter.
            /// </summary>
            private static readonly LazyRegex TagTransformRegex = new LazyRegex(@"-(?<1>[a-z])", RegexOptions.ExplicitCapture | RegexOptions.Compiled);
            /// <summary>
            /// Keys are matched ignoring case against the tag after its hyphens have been
            /// converted, so "http", "Http" and "HTTP" all map to "HTTP".
            /// </summary>
            private static readonly Dictionary<string, string> CanonicalTags = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["Http"] = "HTTP",
                ["Iis"] = "IIS",
                [".net"] = "DotNet",
                ["dotnet"] = "DotNet",
                ["Proget"] = "ProGet",
                ["Buildmaster"] = "BuildMaster",
                ["Otter"] = "Otter",
                ["Powershell"] = "PowerShell",
                ["Upack"] = "UPack",
                ["Xml"] = "XML",
                ["Json"] = "JSON"
            };
            /// <summary>
            /// Example: "http" has no hyphen, hits the map and returns "HTTP"; "source-control"
            /// becomes "source Control", misses the map and returns "Source Control". A null or
            /// one-character tag is returned unchanged and is not capitalized.
            /// </summary>
            private static string TagTransform(string arg)
            {
                if (arg == null || arg.Length < 2)
                    return arg;

                var transformed = TagTransformRegex.Replace(arg, m => " " + m.Groups[1].Value.ToUpperInvariant());
                if (CanonicalTags.TryGetValue(transformed, out var canonical))
                    return canonical;

                return char.ToUpperInvariant(transformed[0]) + transformed.Substring(1);
            }
        }
        /// <summary>
        /// Adds typed arguments and a subtype. The base constructor runs first, and these are
        /// computed even for items marked Uninclused. EnumerateArguments and GetSubType are called
        /// from the constructor, so overrides run before the deriving class's constructor body and
        /// must not rely on its fields.
        /// </summary>
        protected abstract class ExtensibleItem<TArgs, TSubType> : ExtensibleItem
            where TArgs : ExtensibleItemArgument
        {
            protected ExtensibleItem(Type type)
                : base (type)
            {
                this.Arguments = this.EnumerateArguments(type).ToList();
                this.SubType = this.GetSubType(type);
            }

            public IList<TArgs> Arguments { get; }
            public TSubType SubType { get; }

            protected abstract IEnumerable<TArgs> EnumerateArguments(Type type);
            protected abstract TSubType GetSubType(Type type);
        }
        /// <summary>
        /// Wraps a category name. Equality, hashing and ordering all ignore case, so GroupBy merges
        /// "http" with "HTTP" and the groups sort consistently. A null category hashes to 0 and
        /// sorts before any text.
        /// </summary>
        protected readonly struct ExtensibleItemCategory : IEquatable<ExtensibleItemCategory>, IComparable<ExtensibleItemCategory>
        {
            public ExtensibleItemCategory(string category)
            {
                this.Category = category;
            }
            public string Category { get; }
            /// <summary>
            /// Escaped category used for URL segments and file names, for example "Source Control"
            /// becomes "source-control".
            /// </summary>
            public string UrlCategory => EscapeUrl(this.Category);

            public int CompareTo(ExtensibleItemCategory other) => string.Compare(this.Category, other.Category, StringComparison.OrdinalIgnoreCase);
            public bool Equals(ExtensibleItemCategory other) => string.Equals(this.Category, other.Category, StringComparison.OrdinalIgnoreCase);
            public override bool Equals(object obj)
            {
                if (obj is ExtensibleItemCategory other)
                    return this.Equals(other);
                else
                    return false;
            }
            public override int GetHashCode()
            {
                if (this.Category == null)
                    return 0;

                return StringComparer.OrdinalIgnoreCase.GetHashCode(this.Category);
            }
            public override string ToString() => this.Category;
        }
        /// <summary>
        /// Describes one property of a component, read from the attributes on that property.
        /// </summary>
        protected abstract class ExtensibleItemArgument
        {
            protected ExtensibleItemArgument()
            {
            }
            /// <summary>
            /// A property with no attributes at all is marked Uninclused and every other member
            /// stays default. Otherwise only the first attribute of each kind is used, except
            /// SeeAlso, which keeps all of them.
            /// </summary>
            protected ExtensibleItemArgument(PropertyInfo prop)
            {
                var attrs = prop.GetCustomAttributes().ToList();

                if (!attrs.Any())
                {
                    this.Uninclused = true;
                    return;
                }

                this.Attributes = attrs;

                this.Persistent = attrs.OfType<PersistentAttribute>().FirstOrDefault() != null;
                this.Required = attrs.OfType<RequiredAttribute>().FirstOrDefault() != null;
                this.OutputVariable = attrs.OfType<OutputAttribute>().FirstOrDefault() != null;

                // Falls back to the property name when no ScriptAlias is present, so ScriptAlias
                // is non-null for every included argument.
                this.ScriptAlias = attrs.OfType<ScriptAliasAttribute>().FirstOrDefault()?.Alias
                    ?? prop.Name;

                this.DisplayName = attrs.OfType<DisplayNameAttribute>().FirstOrDefault()?.DisplayName;
                this.Description = attrs.OfType<DescriptionAttribute>().FirstOrDefault()?.Description;
                this.SeeAlso = attrs.OfType<SeeAlsoAttribute>().ToList();

                this.Info = prop;
            }

            public string DisplayName { get; }
            public string Description { get; }
            public PropertyInfo Info { get; }
            public bool Persistent { get; }
            public bool Required { get; }
            public string ScriptAlias { get; }
            public bool OutputVariable { get; }
            public IList<SeeAlsoAttribute> SeeAlso { get; }

            protected bool Uninclused { get; }
            protected IList<Attribute> Attributes { get; }

            /// <summary>
            /// Each subclass renders its argument as a table row in the context of the owning item.
            /// </summary>
            abstract public Tr AsTableRow(ExtensibleItem item);
        }
    }
}
