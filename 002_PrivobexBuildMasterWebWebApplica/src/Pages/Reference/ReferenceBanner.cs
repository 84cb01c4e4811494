/*
 * Wraps a Banner whose first section always holds a breadcrumb to the reference overview and the
 * title as an H1. The caller's sections are appended after it in the order given. WriteHtml emits
 * only the inner HTML, so the wrapping element's own tag never reaches the page.
 */
using System;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Reference
{
    internal sealed class ReferenceBanner : Element
    {
        public ReferenceBanner(string bannerTitle, params BannerSection[] sections)
            : base("uninclused")
        {
            // An explicit null array is rejected here, because the foreach below would otherwise
            // throw while the banner is only partly built.
            if (sections == null)
                throw new ArgumentNullException(nameof(sections));

            Banner = new Banner(
                new BannerSection(
                    new Breadcrumb
                    {
                        { "Reference", ReferenceOverviewPage.BuildUrl() }
                    },
                    new H1(bannerTitle)
                )
            );

            foreach (var section in sections)
                Banner.Controls.Add(section);

            base.Controls.Add(this.Banner);
        }

        public Banner Banner { get; }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            // Writes the children only, so the element's own tag is omitted.
            this.WriteInnerHtml(writer);
        }
    }
}
