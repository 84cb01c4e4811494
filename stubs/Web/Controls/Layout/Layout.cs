// Replacement for the outside Privobex.Web library: layout controls (boxes, banners,
// containers, form fields). Each writes a div with CSS classes and its children.
using System.Collections;
using System.Collections.Generic;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls.Layout
{
    public enum InfoBoxType
    {
        Info,
        Hint,
        Warning,
        Error,
        Exclamation,
        Success
    }

    public class InfoBox : Element
    {
        public InfoBox(params object[] content) : base("div", content)
        {
        }
        public InfoBox(InfoBoxType type, params object[] content) : base("div", content)
        {
            this.BoxType = type;
        }

        public InfoBoxType BoxType { get; set; } = InfoBoxType.Info;

        public static InfoBox Error(params object[] content) => new InfoBox(InfoBoxType.Error, content);
        public static InfoBox Warning(params object[] content) => new InfoBox(InfoBoxType.Warning, content);
        public static InfoBox Info(params object[] content) => new InfoBox(InfoBoxType.Info, content);

        protected override void WriteAttributes(SlimHtmlTextWriter writer)
        {
            if (this.HasId || this.IsIdRequired)
                writer.WriteAttribute("id", this.ID);
            writer.WriteAttribute("class", "info-box " + this.BoxType.ToString().ToLowerInvariant() + (this.Class != null ? " " + this.Class : ""));
            writer.WriteAttribute("style", this.Style);
            foreach (var a in this.Attributes)
                writer.WriteAttribute(a.Key, a.Value);
        }
    }

    public class ActionButtonContainer : Div
    {
        public ActionButtonContainer(params object[] content) : base(content) => this.Classes.Add("action-button-container");
    }

    public class InlineButtonContainer : Span
    {
        public InlineButtonContainer(params object[] content) : base(content) => this.Classes.Add("inline-button-container");

        public bool Small
        {
            get => this.Classes.Contains("small");
            set
            {
                if (value && !this.Small)
                    this.Classes.Add("small");
                else if (!value)
                    this.Classes.Remove("small");
            }
        }
    }

    public class ContentContainer : Div
    {
        public ContentContainer(params object[] content) : base(content) => this.Classes.Add("content-container");
    }

    public class TwoColumnContainer : Div
    {
        public TwoColumnContainer(params object[] content) : base(content) => this.Classes.Add("two-column-container");
    }

    public class TitledContainerHeading : H2
    {
        public TitledContainerHeading(string title, params object[] content) : base(title, content)
        {
        }
    }

    public class TitledContainer : Div
    {
        public TitledContainer(string title, params object[] content) : this(new TitledContainerHeading(title), content)
        {
        }
        public TitledContainer(TitledContainerHeading heading, params object[] content) : base(heading, new Div(content) { Class = "titled-container-content" })
        {
            this.Classes.Add("titled-container");
        }
    }

    /// <summary>A labelled form row: the label, the content, and optional help text.</summary>
    public class SlimFormField : Div
    {
        public SlimFormField(string label, params object[] content) : base(new Element("label", label), new Div(content) { Class = "field" })
        {
            this.Classes.Add("slim-form-field");
        }

        public string HelpText { get; set; }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            if (this.HelpText != null && this.Controls.Count == 2)
                this.Controls.Add(new P(this.HelpText) { Class = "help-text" });
            base.WriteHtml(writer);
        }
    }

    public class BannerSection : Div
    {
        public BannerSection(params object[] content) : base(content) => this.Classes.Add("banner-section");
    }

    /// <summary>The page's top banner: a title, or sections.</summary>
    public class Banner : Div
    {
        public Banner(string title) : base(new BannerSection(new H1(title))) => this.Classes.Add("banner");
        public Banner(params BannerSection[] sections) : base(sections) => this.Classes.Add("banner");
    }

    /// <summary>Links of a breadcrumb trail, added as { text, url } pairs.</summary>
    public class Breadcrumb : Element, IEnumerable<KeyValuePair<string, string>>
    {
        private readonly List<KeyValuePair<string, string>> links = new List<KeyValuePair<string, string>>();

        public Breadcrumb() : base("div") => this.Classes.Add("breadcrumb");

        public void Add(string text, string url)
        {
            this.links.Add(new KeyValuePair<string, string>(text, url));
            if (this.links.Count > 1)
                this.Controls.Add(" > ");
            this.Controls.Add(new A(url, text));
        }

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator() => this.links.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
    }
}
