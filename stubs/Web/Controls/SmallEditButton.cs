// Replacement for the outside Privobex.Web library: the small edit link of a table row (its icon is
// the SmallEditButton style).
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls
{
    public class SmallEditButton : A
    {
        public SmallEditButton() : base("#", "edit")
        {
            this.Class = "SmallEditButton";
            this.Attributes["title"] = "Edit";
        }
    }
}
