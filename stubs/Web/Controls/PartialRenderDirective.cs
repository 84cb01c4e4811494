// Replacement for the outside Privobex.Web library: the parts of a page to show again after an action
// or a dialog closes (UpdateOnClose); this framework reloads the page, which shows them again.
using System.Collections.Generic;

namespace Privobex.Web.Controls
{
    public sealed class PartialRenderDirective
    {
        public PartialRenderDirective(params ISimpleControl[] controls) => this.Controls = controls ?? new ISimpleControl[0];

        public IReadOnlyList<ISimpleControl> Controls { get; }
    }
}
