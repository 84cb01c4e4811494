// Replacement for the outside Privobex.Web library: a control whose HTML is written by a delegate.
using System;

namespace Privobex.Web.Controls
{
    public sealed class RenderDelegator : Element
    {
        private readonly Action<SlimHtmlTextWriter> render;

        public RenderDelegator(Action<SlimHtmlTextWriter> render) : base(null) => this.render = render ?? throw new ArgumentNullException(nameof(render));

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            if (this.Visible)
                this.render(writer);
        }
    }
}
