// Replacement for the outside Privobex.Web library: a script element holding the given script.
using Privobex.Web.Controls;

namespace Privobex.Web.Scripting.Html
{
    public sealed class JavascriptBlock : ISimpleControl
    {
        public JavascriptBlock(string script) => this.Script = script;

        public string Script { get; set; }
        public bool Visible { get; set; } = true;

        public void WriteHtml(SlimHtmlTextWriter writer)
        {
            if (!this.Visible || string.IsNullOrEmpty(this.Script))
                return;
            writer.Write("<script type=\"text/javascript\">");
            writer.Write(this.Script.Replace("</script", "<\\/script"));
            writer.Write("</script>");
        }
    }
}
