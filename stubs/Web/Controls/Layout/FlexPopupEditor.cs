// Replacement for the outside Privobex.Web library: the layout of a popup editor, its content above
// its buttons.
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls.Layout
{
    public class FlexPopupEditor : Div
    {
        public FlexPopupEditor(ISimpleControl content, ISimpleControl buttons)
            : base(new Div(content) { Class = "flex-popup-editor-content" }, buttons)
        {
            this.Classes.Add("flex-popup-editor");
        }
    }
}
