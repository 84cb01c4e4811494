// Replacement for the outside Privobex.Web library: plain HTML elements. Content given as
// objects becomes children (strings are HTML-encoded).
using System.Collections.Generic;
using System.Linq;
using Privobex.Web.Controls;

namespace Privobex.Web.Controls.SimpleHtml
{
    public class Div : Element { public Div(params object[] content) : base("div", content) { } }
    public class P : Element { public P(params object[] content) : base("p", content) { } }
    public class Span : Element { public Span(params object[] content) : base("span", content) { } }
    public class Ul : Element { public Ul(params object[] content) : base("ul", content) { } }
    public class Ol : Element { public Ol(params object[] content) : base("ol", content) { } }
    public class Li : Element { public Li(params object[] content) : base("li", content) { } }
    public class H1 : Element { public H1(params object[] content) : base("h1", content) { } }
    public class H2 : Element { public H2(params object[] content) : base("h2", content) { } }
    public class H3 : Element { public H3(params object[] content) : base("h3", content) { } }
    public class H4 : Element { public H4(params object[] content) : base("h4", content) { } }
    public class B : Element { public B(params object[] content) : base("b", content) { } }
    public class I : Element { public I(params object[] content) : base("i", content) { } }
    public class Table : Element { public Table(params object[] content) : base("table", content) { } }
    public class Tr : Element { public Tr(params object[] content) : base("tr", content) { } }
    public class Th : Element { public Th(params object[] content) : base("th", content) { } }
    public class Td : Element { public Td(params object[] content) : base("td", content) { } }
    public class Pre : Element { public Pre(params object[] content) : base("pre", content) { } }

    public class A : Element
    {
        private readonly LiteralHtml textOrHref;

        public A() : base("a") { }
        /// <summary>A link whose content is the given text; or its address, when no Href is set and content
        /// is added after it (new A(url) { "text" }, new A(url).AddText("text")).</summary>
        public A(string textOrHref) : base("a", textOrHref) { this.textOrHref = this.Controls.FirstOrDefault() as LiteralHtml; }
        public A(string href, params object[] content) : base("a", content) { this.Href = href; }
        public A(params object[] content) : base("a", content) { }

        public string Href { get => this.Get("href"); set => this.Attributes["href"] = value; }
        public string Target { get => this.Get("target"); set => this.Attributes["target"] = value; }

        private string Get(string name) => this.Attributes.TryGetValue(name, out var v) ? v : null;

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            if (this.textOrHref != null && this.Href == null && this.Controls.Count > 1 && this.Controls.Remove(this.textOrHref))
                this.Href = this.textOrHref.Text;
            base.WriteHtml(writer);
        }
    }

    public class Img : Element
    {
        public Img() : base("img") { }
        public Img(string src, string alt = null) : this() { this.Src = src; this.Alt = alt; }
        public string Src { get => this.Attributes.TryGetValue("src", out var v) ? v : null; set => this.Attributes["src"] = value; }
        public string Alt { get => this.Attributes.TryGetValue("alt", out var v) ? v : null; set => this.Attributes["alt"] = value; }
    }

    public class Option : Element
    {
        public Option() : this(string.Empty, string.Empty)
        {
        }
        public Option(string text) : this(text, text)
        {
        }
        public Option(string text, string value, bool selected = false) : base("option", text)
        {
            this.Value = value;
            this.Selected = selected;
        }
        public string Value { get; set; }
        public bool Selected { get; set; }
        /// <summary>The option group (optgroup label) the option is shown under; null for none.</summary>
        public string OptGroup { get; set; }

        protected override void WriteAttributes(SlimHtmlTextWriter writer)
        {
            base.WriteAttributes(writer);
            writer.WriteAttribute("value", this.Value);
            if (this.Selected)
                writer.WriteAttribute("selected", "selected");
        }
    }

    /// <summary>A drop-down list; posted back by its id.</summary>
    public class Select : Element, IPostBackDataHandler
    {
        public Select(params Option[] options) : base("select", options)
        {
        }
        public Select(params object[] options) : base("select", options)
        {
        }

        public IEnumerable<Option> Options => this.Controls.OfType<Option>();
        /// <summary>The options (and any other content) of the list.</summary>
        public ControlCollection Items => this.Controls;

        private string selectedValue;

        /// <summary>The selected option's value; a value set before its option is added selects the option once it is there.</summary>
        public string SelectedValue
        {
            get
            {
                this.SelectOptionAddedAfter();
                return (this.Options.FirstOrDefault(o => o.Selected) ?? this.Options.FirstOrDefault())?.Value;
            }
            set
            {
                this.selectedValue = value;
                foreach (var o in this.Options)
                    o.Selected = o.Value == value;
            }
        }

        private void SelectOptionAddedAfter()
        {
            if (this.selectedValue != null && !this.Options.Any(o => o.Selected))
                this.SelectedValue = this.selectedValue;
        }

        protected override void WriteAttributes(SlimHtmlTextWriter writer)
        {
            writer.WriteAttribute("name", this.ID);
            base.WriteAttributes(writer);
        }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            this.SelectOptionAddedAfter();
            if (!this.Options.Any(o => o.OptGroup != null))
            {
                base.WriteHtml(writer);
                return;
            }

            // consecutive options of one group are written in an optgroup element
            var content = this.Controls.ToList();
            this.Controls.Clear();
            Element group = null;
            foreach (var c in content)
            {
                var name = (c as Option)?.OptGroup;
                if (name == null)
                {
                    group = null;
                    this.Controls.Add(c);
                    continue;
                }
                if (group == null || group.Attributes["label"] != name)
                {
                    group = new Element("optgroup");
                    group.Attributes["label"] = name;
                    this.Controls.Add(group);
                }
                group.Controls.Add(c);
            }
            base.WriteHtml(writer);
            this.Controls.Clear();
            this.Controls.AddRange(content);
        }

        void IPostBackDataHandler.LoadPostData(System.Collections.Specialized.NameValueCollection form)
        {
            var v = form[this.ID];
            if (v != null)
                this.SelectedValue = v;
        }
        ValidationResults IPostBackDataHandler.Validate() => new ValidationResults(true);
    }
}
