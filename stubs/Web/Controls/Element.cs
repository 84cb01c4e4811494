// Replacement for the outside Privobex.Web library: the control tree that pages build and that
// is written out as plain HTML.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.PageFree;

namespace Privobex.Web.Controls
{
    /// <summary>Anything that writes HTML.</summary>
    public interface ISimpleControl
    {
        void WriteHtml(SlimHtmlTextWriter writer);
    }

    /// <summary>A control that always needs an id (or never, when false).</summary>
    public interface IMandatoryClientIdPolicyContainer
    {
        string ID { get; set; }
        bool? IsIdRequired { get; }
    }

    /// <summary>
    /// A control that handles events its script raises (PrivobexWeb.raiseEvent: a postback naming the
    /// control's id, the event and an argument), after the posted values are bound.
    /// </summary>
    public interface ISimpleEventProcesser
    {
        System.Threading.Tasks.Task ProcessEventAsync(string eventName, string eventArgument);
    }

    /// <summary>A control that takes the values posted under its key (a name it sets on its inputs).</summary>
    public interface ISimplePostControl
    {
        string Key { get; set; }
        void SetValues(string[] values);
    }

    /// <summary>Marks a control written in code (no markup); informational only.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class CodeDefinedControlAttribute : Attribute
    {
    }

    /// <summary>
    /// The children of a control. Content given as objects becomes controls: strings are
    /// HTML-encoded text, sequences are flattened, nulls are dropped.
    /// </summary>
    public sealed class ControlCollection : List<ISimpleControl>
    {
        /// <summary>A control that the first control added of its type takes the place of (a table's empty header row).</summary>
        internal ISimpleControl Placeholder { get; set; }

        public new void Add(ISimpleControl control)
        {
            if (control != null)
                this.AddOne(control);
        }
        public void Add(params object[] content) => this.AddRange(content);
        public void AddRange(params object[] content)
        {
            foreach (var c in Flatten(content))
                this.AddOne(c);
        }
        private void AddOne(ISimpleControl control)
        {
            int i = this.Placeholder != null && this.Placeholder.GetType().IsInstanceOfType(control) ? this.IndexOf(this.Placeholder) : -1;
            if (i < 0)
            {
                base.Add(control);
                return;
            }
            this[i] = control;
            this.Placeholder = null;
        }
        public void AddLiteral(string html) => base.Add(new LiteralHtml(html, false));

        internal static IEnumerable<ISimpleControl> Flatten(object content)
        {
            switch (content)
            {
                case null:
                    yield break;
                case ISimpleControl c:
                    yield return c;
                    break;
                case string s:
                    yield return new LiteralHtml(s, true);
                    break;
                case IEnumerable e:
                    foreach (var item in e)
                    {
                        foreach (var c in Flatten(item))
                            yield return c;
                    }
                    break;
                default:
                    yield return new LiteralHtml(content.ToString(), true);
                    break;
            }
        }
    }

    /// <summary>An element's attributes by name (in any case); a name that is not set reads as null.</summary>
    public sealed class ElementAttributes : Dictionary<string, string>
    {
        public ElementAttributes() : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        public new string this[string name]
        {
            get => this.TryGetValue(name, out var value) ? value : null;
            set => base[name] = value;
        }
    }

    /// <summary>Raw HTML, or text that is HTML-encoded when written.</summary>
    public sealed class LiteralHtml : ISimpleControl
    {
        public LiteralHtml() : this(null, false)
        {
        }
        /// <param name="otherControlsAreEncoded">Says that the text is HTML already (informational; raw HTML is written as it is).</param>
        public LiteralHtml(string text, bool htmlEncode = false, bool otherControlsAreEncoded = false)
        {
            this.Text = text;
            this.HtmlEncode = htmlEncode;
        }

        public string Text { get; set; }
        public bool HtmlEncode { get; set; }
        public bool Visible { get; set; } = true;

        public void WriteHtml(SlimHtmlTextWriter writer)
        {
            if (this.Text != null && this.Visible)
                writer.Write(this.HtmlEncode ? HttpUtility.HtmlEncode(this.Text) : this.Text);
        }

        public override string ToString() => this.HtmlEncode ? HttpUtility.HtmlEncode(this.Text) : this.Text;

        /// <summary>The text as raw HTML.</summary>
        public static explicit operator LiteralHtml(string html) => new LiteralHtml(html, false);
    }

    /// <summary>
    /// An HTML element with attributes and children. A null tag name writes only the children.
    /// </summary>
    public class Element : ISimpleElement, IEnumerable
    {
        private string id;

        public Element(string tagName, params object[] content)
        {
            this.TagName = tagName;
            this.Controls.AddRange(content);
        }

        public string TagName { get; protected set; }
        public ControlCollection Controls { get; } = new ControlCollection();
        public ElementAttributes Attributes { get; } = new ElementAttributes();
        public List<string> Classes { get; } = new List<string>();
        public bool Visible { get; set; } = true;
        public string Style { get; set; }
        /// <summary>The element's tooltip (its title attribute).</summary>
        public string Title
        {
            get => this.Attributes.TryGetValue("title", out var t) ? t : null;
            set => this.Attributes["title"] = value;
        }
        /// <summary>When true an id is always written; otherwise only when set or used.</summary>
        public bool IsIdRequired { get; set; }

        /// <summary>The element id; an id is made up on first read when none was set.</summary>
        public string ID
        {
            get => this.id ??= SimplePageBase.NextAutoId();
            set => this.id = value;
        }
        internal bool HasId => this.id != null;

        public string Class
        {
            get => this.Classes.Count == 0 ? null : string.Join(" ", this.Classes);
            set
            {
                this.Classes.Clear();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    foreach (var c in value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                        this.Classes.Add(c);
                }
            }
        }

        /// <summary>Replaces the children with the HTML (written as it is).</summary>
        public string InnerHtml
        {
            get => string.Concat(this.Controls.OfType<LiteralHtml>().Select(l => l.ToString()));
            set
            {
                this.Controls.Clear();
                this.Controls.Add(new LiteralHtml(value, false));
            }
        }

        /// <summary>Replaces the children with the HTML-encoded text.</summary>
        public string InnerText
        {
            get => string.Concat(this.Controls.OfType<LiteralHtml>().Select(l => l.HtmlEncode ? l.Text : HttpUtility.HtmlDecode(l.Text)));
            set
            {
                this.Controls.Clear();
                this.Controls.Add(new LiteralHtml(value, true));
            }
        }

        /// <summary>Adds content as children (so an element takes a collection initializer).</summary>
        public void Add(object content) => this.Controls.AddRange(content);
        IEnumerator IEnumerable.GetEnumerator() => this.Controls.GetEnumerator();

        /// <summary>The page being processed in this request.</summary>
        public SimplePageBase Page => SimplePageBase.Current;

        private bool initialized;

        /// <summary>
        /// Runs once, after the page has made its controls and before any is written (and before
        /// posted values are bound); a control may add its children here.
        /// </summary>
        protected virtual System.Threading.Tasks.Task InitializeAsync() => System.Threading.Tasks.Task.CompletedTask;

        internal async System.Threading.Tasks.Task EnsureInitializedAsync()
        {
            if (this.initialized)
                return;
            this.initialized = true;
            await this.InitializeAsync();
        }

        /// <summary>Client resources (scripts, stylesheets) this control needs.</summary>
        protected virtual IEnumerable<ClientResource> GetClientResources() => Enumerable.Empty<ClientResource>();
        internal IEnumerable<ClientResource> GetClientResourcesInternal() => this.GetClientResources();

        void ISimpleControl.WriteHtml(SlimHtmlTextWriter writer) => this.WriteHtml(writer);

        protected virtual void WriteHtml(SlimHtmlTextWriter writer)
        {
            if (!this.Visible)
                return;
            if (this.TagName == null)
            {
                this.WriteInnerHtml(writer);
                return;
            }

            writer.WriteStartTag(this.TagName);
            this.WriteAttributes(writer);
            if (IsVoidTag(this.TagName))
            {
                writer.WriteSelfClosingEnd();
                return;
            }
            this.WriteInnerHtml(writer);
            writer.WriteEndTag();
        }

        /// <summary>Writes id, class, style and the other attributes.</summary>
        protected virtual void WriteAttributes(SlimHtmlTextWriter writer)
        {
            if (this.id != null || this.IsIdRequired || (this as IMandatoryClientIdPolicyContainer)?.IsIdRequired == true)
                writer.WriteAttribute("id", this.ID);
            writer.WriteAttribute("class", this.Class);
            writer.WriteAttribute("style", this.Style);
            foreach (var a in this.Attributes)
                writer.WriteAttribute(a.Key, a.Value);
        }

        protected void WriteInnerHtml(SlimHtmlTextWriter writer)
        {
            foreach (var c in this.Controls)
                c.WriteHtml(writer);
        }

        private static bool IsVoidTag(string tag) => tag == "img" || tag == "input" || tag == "br" || tag == "hr" || tag == "meta" || tag == "link";

        public override string ToString() => AhControls.RenderToString(this);
    }

    /// <summary>A container that writes only its children.</summary>
    public class SimplePageControl : Element
    {
        public SimplePageControl(params object[] content) : base(null, content)
        {
        }
    }

    public static class AhControls
    {
        public static void AddLiteral(ControlCollection controls, string html) => controls.AddLiteral(html);
        public static void Add(ControlCollection controls, params object[] content) => controls.Add(content);

        /// <summary>Yields the items with a separator made by <paramref name="separator"/> between each two.</summary>
        public static IEnumerable<ISimpleControl> Interleave<T>(this IEnumerable<T> items, Func<ISimpleControl> separator) where T : ISimpleControl
        {
            bool first = true;
            foreach (var item in items)
            {
                if (!first)
                    yield return separator();
                first = false;
                yield return item;
            }
        }

        /// <summary>Makes the link open its URL in a modal dialog (closing it reloads the page, also after a dialog that closes without a refresh when <paramref name="updateOnClose"/> is given); returns the link.</summary>
        public static T ToModalLink<T>(this T link, object updateOnClose = null) where T : Privobex.Web.Controls.SimpleHtml.A
        {
            link.Attributes["onclick"] = ModalHyperLink.OpenModalScript(0, 0, null, updateOnClose != null);
            return link;
        }

        public static string RenderToString(ISimpleControl control)
        {
            using (var sw = new StringWriter())
            {
                control.WriteHtml(new SlimHtmlTextWriter(sw));
                return sw.ToString();
            }
        }

        /// <summary>Initializes the controls and, after each, its children (those it added included).</summary>
        internal static async System.Threading.Tasks.Task InitializeTreeAsync(IEnumerable<ISimpleControl> controls)
        {
            foreach (var c in controls.ToList())
            {
                if (c is Element e)
                {
                    await e.EnsureInitializedAsync();
                    await InitializeTreeAsync(e.Controls);
                }
            }
        }

        /// <summary>Every control below (and including) the given one, depth first.</summary>
        internal static IEnumerable<ISimpleControl> Descendants(ISimpleControl control) => Descendants(control, false);

        /// <param name="shownOnly">Leaves out the elements that are not shown (not Visible), with all they hold.</param>
        internal static IEnumerable<ISimpleControl> Descendants(ISimpleControl control, bool shownOnly)
        {
            if (shownOnly && control is Element { Visible: false })
                yield break;
            yield return control;
            if (control is Element e)
            {
                foreach (var child in e.Controls.ToList())
                {
                    foreach (var d in Descendants(child, shownOnly))
                        yield return d;
                }
            }
        }
    }

    public static class SimpleControlExtensions
    {
        /// <summary>Writes any control's HTML (also those whose WriteHtml is protected).</summary>
        public static void WriteHtml(this ISimpleControl control, SlimHtmlTextWriter writer) => control.WriteHtml(writer);

        /// <summary>Adds the text (HTML-encoded) to the element's content; returns the element.</summary>
        public static T AddText<T>(this T element, string text) where T : Element
        {
            element.Controls.Add(new LiteralHtml(text, true));
            return element;
        }

        /// <summary>Adds the CSS class to the element; returns the element.</summary>
        public static T AddClass<T>(this T element, string className) where T : Element
        {
            if (!element.Classes.Contains(className))
                element.Classes.Add(className);
            return element;
        }

        public static T WithVisibility<T>(this T element, bool visible) where T : Element
        {
            element.Visible = visible;
            return element;
        }
    }
}
