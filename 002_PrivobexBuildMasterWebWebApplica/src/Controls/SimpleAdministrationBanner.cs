/*
 * Wraps a page banner. Its first section holds a breadcrumb back to the Administration overview
 * and the title as an H1, and caller-supplied sections follow in the order given. Only the inner
 * HTML is written, so the wrapping element's own tag never reaches the output.
 */
using System;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    [CodeDefinedControl]
    internal sealed class SimpleAdministrationBanner : Element
    {
        public SimpleAdministrationBanner(string bannerTitle, params BannerSection[] sections)
            : base("uninclused")
        {
            // A null array throws. Calling with no sections gives an empty array, which leaves
            // only the title section.
            if (sections == null)
                throw new ArgumentNullException(nameof (sections));

            this.Banner = new Banner(
                new BannerSection(
                    new Breadcrumb
                    {
                        { "Administration", AdministrationOverviewPage.BuildUrl() }
                    },
                    new H1(bannerTitle)
                )
            );
            
            foreach (var section in sections)
                this.Banner.Controls.Add(section);

            this.Controls.Add(this.Banner);
        }

        public Banner Banner { get; }

        /// <summary>
        /// Writing only the inner HTML means the page gets the banner markup without the outer
        /// element's tag.
        /// </summary>
        protected override void WriteHtml(Privobex.Web.SlimHtmlTextWriter writer) => this.WriteInnerHtml(writer);
    }
}
