// Replacement for the outside Privobex.Web library: a style element with the given CSS.
namespace Privobex.Web.Controls
{
    public sealed class StyleBlock : Element
    {
        private readonly string css;

        public StyleBlock(string css) : base(null) => this.css = css;

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            if (!this.Visible)
                return;
            writer.Write("<style type=\"text/css\">");
            writer.Write((this.css ?? string.Empty).Replace("</", "<\\/"));
            writer.Write("</style>");
        }
    }
}
