// Replacement for the outside Privobex.Web library: tabs whose panels are on the page itself; a click
// shows its panel and hides the others (its script: PrivobexWeb's side-by-side simpletabs.cs.js).
namespace Privobex.Web.Controls.Layout
{
    public class SimpleTabs : UnderlinedTabs
    {
        public SimpleTabs(params Tab[] tabs) : base(tabs)
        {
            this.Classes.Remove("underlined-tabs");
            this.Classes.Add("simple-tabs");
        }
    }
}
