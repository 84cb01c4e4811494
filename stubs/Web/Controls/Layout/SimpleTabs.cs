// Replacement for the outside Privobex.Web library: tabs whose panels are on the page itself; a click
// shows its panel and hides the others (its side-by-side script, /privobex/web/controls/layout/simpletabs.cs.js,
// ships with the web application's static files).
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
