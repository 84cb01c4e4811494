/*
 * An anchor to a page on the vendor's main site with fixed campaign-tracking parameters, opening
 * in a new tab. Its content is the non-null items passed in, and InnerText is set afterwards
 * whenever a text is given.
 */
using System.Linq;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    public class PrivobexDotComLinks : A
    {
        private const string utm_bits = "utm_source=buildmaster&utm_medium=product&utm_campaign=buildmaster7_0";

        /// <summary>
        /// A factory's single content argument becomes a one-element params array, and a null
        /// element is filtered out before the base constructor sees it.
        /// </summary>
        public PrivobexDotComLinks(string relativeDocsPath, string text, params object[] content) : base(content.Where(c => c != null))
        {
            this.Href = $"https://vendor.example/{relativeDocsPath}?{utm_bits}";
            this.Target = "_blank";
            if(text != null)
                this.InnerText = text;
        }

        /// <summary>
        /// The default text is non-null, so InnerText is set unless a caller passes text: null.
        /// </summary>
        public static PrivobexDotComLinks LicenseSelfServiceKb1810(string text = "KB#1810 MyPrivobex: Self-Service Licensing and Renewal Guide", object content = null  )
        {
            return new PrivobexDotComLinks("support/kb/1810", text, content);
        }

        public static PrivobexDotComLinks HelpatPrivobex(string text = "Help at vendor.example",object content = null )
        {
            return new PrivobexDotComLinks("support", text, content);
        }
    }
}
