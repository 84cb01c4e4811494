// Replacement for the outside Privobex.Web library: the frame a page is written in (with or without
// the site's header, navigation and footer).
namespace Privobex.Web.Controls
{
    public sealed class FauxMasterPage
    {
        public FauxMasterPage(string name, bool showSiteFrame)
        {
            this.Name = name;
            this.ShowSiteFrame = showSiteFrame;
        }

        public string Name { get; }
        /// <summary>Whether the header, navigation, notifications and footer are written around the page.</summary>
        public bool ShowSiteFrame { get; }
    }
}
