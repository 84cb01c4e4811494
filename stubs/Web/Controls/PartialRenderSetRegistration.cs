// Replacement for the outside Privobex.Web library: names the parts of a page that an action or a
// dialog may show again without reloading the page. This framework reloads the page instead, so the
// registration writes nothing.
using System.Collections.Generic;

namespace Privobex.Web.Controls
{
    public sealed class PartialRenderSetRegistration : ISimpleControl
    {
        public PartialRenderSetRegistration(params ISimpleControl[] controls) => this.Controls = controls ?? new ISimpleControl[0];

        public IReadOnlyList<ISimpleControl> Controls { get; }

        public void WriteHtml(SlimHtmlTextWriter writer)
        {
        }
    }
}
