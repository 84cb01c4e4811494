// Replacement for the outside Privobex.Web library: layout controls (boxes, banners,
// containers, form fields). Each writes a div with CSS classes and its children.
using System.Collections;
using System.Collections.Generic;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls.Layout
{


    public class ActionButtonContainer : Div
    {
        public ActionButtonContainer(params object[] content) : base(content) => this.Classes.Add("action-button-container");
    }

    /// <summary>Buttons aligned on the left.</summary>
    public class LeftAlignedButtonContainer : ActionButtonContainer
    {
        public LeftAlignedButtonContainer(params object[] content) : base(content) => this.Classes.Add("left");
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
        /// <summary>The left and the right column.</summary>
        public TwoColumnContainer(object left, object right) : base(new Div(left) { Class = "left" }, new Div(right) { Class = "right" }) => this.Classes.Add("two-column-container");
    }

    public class TitledContainerHeading : H2
    {
        /// <summary>The title with buttons beside it.</summary>
        public TitledContainerHeading(string title, ActionButtonContainer actionButtons) : base(title, actionButtons)
        {
        }
        public TitledContainerHeading(string title, params object[] innerContent) : base(title, innerContent)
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


    public class BannerSection : Div
    {
        public BannerSection(params object[] content) : base(content) => this.Classes.Add("banner-section");
    }

    /// <summary>The page's top banner: a title, or sections.</summary>
    public class Banner : Div
    {
        public Banner(string title) : base(new BannerSection(new H1(title))) => this.Classes.Add("banner");
        public Banner(params BannerSection[] sections) : base(sections) => this.Classes.Add("banner");
        /// <summary>The title, then the sections (filters and the like).</summary>
        public Banner(string title, params BannerSection[] sections) : base(new BannerSection(new H1(title)), sections) => this.Classes.Add("banner");

        /// <summary>Classes of a div written around the banner (none: no div).</summary>
        public ICollection<string> WrapperCssClasses { get; } = new List<string>();

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            if (this.Visible && this.WrapperCssClasses.Count > 0)
            {
                writer.WriteStartTag("div");
                writer.WriteAttribute("class", string.Join(" ", this.WrapperCssClasses));
                base.WriteHtml(writer);
                writer.WriteEndTag();
            }
            else
            {
                base.WriteHtml(writer);
            }
        }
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

        /// <summary>Adds the root link, then any further { text, url } links; returns the breadcrumb.</summary>
        public Breadcrumb Add(string rootText, string rootUrl, params KeyValuePair<string, string>[] links)
        {
            this.Add(rootText, rootUrl);
            foreach (var l in links)
                this.Add(l.Key, l.Value);
            return this;
        }

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator() => this.links.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
    }
}

// The boxes and form fields are in Privobex.Web.Controls, where the pages look for them.
namespace Privobex.Web.Controls
{
    public enum InfoBoxType
    {
        Info,
        Information,
        Hint,
        Warning,
        Error,
        Exclamation,
        Success,
        Standard,
        Instruction,
        SpecialInformation,
        Note,
        Notice,
        Question,
        Danger
    }

    public class InfoBox : Element
    {
        /// <summary>The box's content (as Controls), for collection initializers.</summary>
        public ControlCollection Children => this.Controls;

        public InfoBox(params object[] content) : base("div", content)
        {
        }
        public InfoBox(InfoBoxType type, params object[] innerContent) : base("div", innerContent)
        {
            this.BoxType = type;
        }

        public InfoBoxType BoxType { get; set; } = InfoBoxType.Info;

        public static InfoBox Error(params object[] content) => new InfoBox(InfoBoxType.Error, content);
        public static InfoBox Warning(params object[] content) => new InfoBox(InfoBoxType.Warning, content);
        public static InfoBox Info(params object[] content) => new InfoBox(InfoBoxType.Info, content);
        public static InfoBox Success(params object[] content) => new InfoBox(InfoBoxType.Success, content);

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

    /// <summary>A labelled form row: the label, the content, and optional help text.</summary>
    public class SlimFormField : Div
    {
        /// <summary>A field whose label is a control (such as HTML).</summary>
        public SlimFormField(ISimpleControl label, params object[] content) : base(new Element("label", label), new Div(content) { Class = "field" })
        {
            this.Classes.Add("slim-form-field");
        }

        public SlimFormField(string label, params object[] content) : base(new Element("label", label), new Div(content) { Class = "field" })
        {
            this.Classes.Add("slim-form-field");
        }

        /// <summary>Text or a control shown under the field.</summary>
        public object HelpText { get; set; }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            if (this.HelpText != null && this.Controls.Count == 2)
                this.Controls.Add(new P(this.HelpText) { Class = "help-text" });
            base.WriteHtml(writer);
        }
    }
}
