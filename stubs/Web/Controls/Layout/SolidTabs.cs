// Replacement for the outside Privobex.Web library: a row of tabs drawn as solid blocks, each a link
// to a page; the selected one is highlighted.
namespace Privobex.Web.Controls.Layout
{
    public class SolidTabs : UnderlinedTabs
    {
        public SolidTabs(params Tab[] tabs) : base(tabs)
        {
            this.Classes.Remove("underlined-tabs");
            this.Classes.Add("solid-tabs");
        }
    }
}
