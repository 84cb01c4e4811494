// Replacement for the outside Privobex.Web library: a code editor, here a plain monospace text
// area (Mode names the language; it is written as a data attribute). Posted back by its id.
using System.Collections.Specialized;

namespace Privobex.Web.Controls
{
    public class SimpleCodeEditor : Element, IPostBackDataHandler
    {
        public SimpleCodeEditor() : base("textarea")
        {
            this.Classes.Add("code-editor");
        }

        public string Text { get; set; }
        public string Mode { get; set; }
        public CssUnit? Width { get; set; }
        public CssUnit? Height { get; set; }
        public bool ReadOnly { get; set; }
        public bool DarkMode { get; set; }
        public bool ShowLineNumbers { get; set; } = true;

        void IPostBackDataHandler.LoadPostData(NameValueCollection form)
        {
            var value = form[this.ID];
            if (value != null && !this.ReadOnly)
                this.Text = value;
        }
        ValidationResults IPostBackDataHandler.Validate() => new ValidationResults(true);

        protected override void WriteAttributes(SlimHtmlTextWriter writer)
        {
            writer.WriteAttribute("name", this.ID);
            if (this.DarkMode && !this.Classes.Contains("dark"))
                this.Classes.Add("dark");
            var style = this.Style;
            this.Style = "font-family:monospace;box-sizing:border-box;"
                + (this.Width != null ? "width:" + this.Width + ";" : "")
                + (this.Height != null ? "height:" + this.Height + ";" : "")
                + style;
            base.WriteAttributes(writer);
            this.Style = style;
            writer.WriteAttribute("data-mode", this.Mode);
            writer.WriteAttribute("spellcheck", "false");
            if (this.ReadOnly)
                writer.WriteAttribute("readonly", "readonly");
        }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            if (!this.Visible)
                return;
            this.InnerText = this.Text ?? string.Empty;
            base.WriteHtml(writer);
        }
    }
}
