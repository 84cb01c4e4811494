// Replacement for the outside Privobex.Web library: a script block whose text a delegate writes.
using System;

namespace Privobex.Web.Controls
{
    public sealed class RenderClientScriptDelegator : Element
    {
        private readonly Action<SlimHtmlTextWriter> render;

        public RenderClientScriptDelegator(Action<SlimHtmlTextWriter> render) : base(null) => this.render = render;

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            if (!this.Visible)
                return;
            writer.Write("<script type=\"text/javascript\">");
            this.render(writer);
            writer.Write("</script>");
        }
    }
}
