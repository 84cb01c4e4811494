// Replacement for the outside Privobex.Web library: a link that opens its page in a new window, whose
// script can reach this page as its opener.
namespace Privobex.Web.Controls.SimpleHtml
{
    public class PopupHyperlink : A
    {
        public PopupHyperlink() : base()
        {
            this.Target = "_blank";
        }
        public PopupHyperlink(string href, params object[] content) : base(href, content)
        {
            this.Target = "_blank";
        }
        /// <summary>A link whose content is the text.</summary>
        public PopupHyperlink(string url, string text) : base(url, (object)text)
        {
            this.Target = "_blank";
        }

        /// <summary>Whether the window scrolls; the page opens in a new browser tab, which always scrolls.</summary>
        public bool ScrollBars { get; set; }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            // target="_blank" alone opens the page without an opener
            this.Attributes["rel"] = "opener";
            base.WriteHtml(writer);
        }
    }
}
