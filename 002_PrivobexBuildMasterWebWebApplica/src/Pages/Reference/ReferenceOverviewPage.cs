/*
 * Renders the reference landing page: a banner, the reference tabs with Overview selected, and two
 * titled containers. The first container links to the generated operation, function and API
 * reference pages. The second holds a row of image links to external online documentation, built
 * by DocLink. The page also includes its own stylesheet and defines an empty privilege check.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Web.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using AE = Privobex.Web.Controls.AhControls;
using StylesheetResource = Privobex.Web.ClientResources.StylesheetResource;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Reference
{
    [PageTitle("Reference Overview")]
    [CanonicalUrl("/reference")]
    internal sealed class ReferenceOverviewPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Other pages, such as the reference tabs and the banner breadcrumb, call this to link
        /// here.
        /// </summary>
        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<ReferenceOverviewPage>();
        }

        protected override void CreateChildControls()
        {
            this.MainContent.Add(
                new Banner(this.Title),
                new ContentContainer(
                    new ReferenceTabs(ReferenceTabs.SelectedTab.Overview),
                    new TitledContainer(
                        "Built-in Documentation",
                        new P("The links on the tabs above are automatically generated from components based on your current version (v", typeof(ReferenceOverviewPage).Assembly.GetName().Version.ToString(3), ") of BuildMaster and the extensions you have installed."),
                        new Ul(
                            new Li(new A(Operations.OperationsListingPage.BuildUrl(), "Operations"), " are used in deployment plans to perform all sorts of tasks"),
                            new Li(new A(Functions.FunctionsListingPage.BuildUrl(), "Functions"), " are also used in deployment plans to control and provide information about the execution context"),
                            new Li(new A(ApiReferencePage.BuildUrl(), "API"), " are the ", new A("http://docs.example/support/documentation/buildmaster/reference/api?utm_source=buildmaster&utm_medium=referenceoverview&utm_campaign=bminternal5#native", "Native API") { Target = "_blank" }, " methods, callable through JSON, SQL, or SOAP")
                        )
                    ),
                    new TitledContainer(
                        "Online Documentation",
                        new P("We also have some fairly extensive documentation available online that covers the concepts at a more broad level."),
                        new Div(
                            DocLink("/support/documentation/buildmaster/core-concepts/release", "Releases", "releases-bm-icon.png"),
                            DocLink("/support/documentation/buildmaster/core-concepts/deployment-plans", "Deployment Plans", "plans-bm-icon.png"),
                            DocLink("/support/documentation/buildmaster/core-concepts/pipelines", "Pipelines", "pipelines-bm-icon.png"),
                            DocLink("/support/documentation/buildmaster/core-concepts/environments", "Environments", "env-bm-icon.png")
                        )
                        {
                            Class = "image-container",
                        },
                        new P("See the rest at ", new A("http://docs.example/support/documentation/buildmaster?utm_source=buildmaster&utm_medium=referenceoverview&utm_campaign=bminternal5", "docs.example/support/documentation/buildmaster") { Target = "_blank" }, ".")
                    )
                )
            );
        }

        /// <summary>
        /// Builds one tile for the image container. The image path is joined under the layout
        /// images folder, and the link opens in a new window on the external documentation site
        /// with the same tracking query string used elsewhere on this page.
        /// </summary>
        private static Div DocLink(string relativeDocUrl, string title, string relativeImgUrl)
        {
            var a = new A(
                new Img("/resources/images/layout/" + relativeImgUrl),
                new Span(title)
            )
            {
                Href = "http://docs.example" + relativeDocUrl + "?utm_source=buildmaster&utm_medium=referenceoverview&utm_campaign=bminternal5",
                Target = "_blank"
            };
            return new Div(a);
        }

        /// <summary>
        /// Has an empty body, so this page adds no privilege requirement of its own.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
        protected override void AddSideBySideResources()
        {
            // Registers the page-specific stylesheet that styles the image-container tiles.
            this.IncludeClientResource(new StylesheetResource("/pages/reference/referenceoverviewpage.cs.css"));
        }
    }
}
