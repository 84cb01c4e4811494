// Replacement for the outside Privobex.Web library: the frames pages are written in.
namespace Privobex.Web.Controls
{
    public static class FauxMasterPages
    {
        /// <summary>The site's frame: header, navigation, notifications and footer.</summary>
        public static FauxMasterPage Default { get; } = new FauxMasterPage("Default", true);
        /// <summary>A page opened in its own browser window: the page's content only.</summary>
        public static FauxMasterPage PopupWindowPage { get; } = new FauxMasterPage("PopupWindowPage", false);
    }
}
