/*
 * Builds a page banner whose first section holds a breadcrumb and an H1 title, followed by any
 * extra sections the caller passes. The two shorter constructors chain into the full one, passing
 * along an application id and a flag that adds an Administration crumb on global pages. For an
 * application id that isn't global, the constructor looks the application up, adds group and
 * application crumbs, and places an application navigation bar after the banner. Later Add calls
 * append more crumbs after these.
 */
using System.Collections;
using Privobex.BuildMaster.Web.WebApplication.Controls.CoreLayout;
using Privobex.BuildMaster.Web.WebApplication.Pages;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Controls.Layout
{
    internal sealed class BuildMasterBanner : SimplePageControl, IEnumerable
    {
        /// <summary>
        /// Shared by the constructor and Add, so crumbs added by callers land after the group and
        /// application crumbs.
        /// </summary>
        private readonly Breadcrumb ctlBreadcrumb;

        public BuildMasterBanner(string bannerTitle, params BannerSection[] bannerSections)
            : this(default(ApplicationId), bannerTitle, bannerSections)
        {
        }
        public BuildMasterBanner(ApplicationId applicationId, string bannerTitle, params BannerSection[] bannerSections)
            : this(applicationId, false, bannerTitle, bannerSections)
        {
        }

        public BuildMasterBanner(ApplicationId applicationId, bool showAdminForGlobal, string bannerTitle, params BannerSection[] bannerSections)
        {
            this.ctlBreadcrumb = new Breadcrumb();
            var bb = new Banner(
                new BannerSection(
                    this.ctlBreadcrumb,
                    new H1(bannerTitle)
                )
            );
            if (bannerSections != null)
            {
                // Extra sections go after the title section, so the breadcrumb and title always
                // come first.
                bb.Controls.Add(bannerSections);
            }

            this.Controls.Add(bb);

            if (applicationId.IsGlobal)
            {
                if (showAdminForGlobal)
                {
                    this.ctlBreadcrumb.Add("Administration", AdministrationOverviewPage.BuildUrl());
                }
            }
            else
            {
                // Marks the banner as an application banner so it can be styled apart from global
                // pages.
                bb.WrapperCssClasses.Add("application-navigation-banner");
                var application = Privobex.BuildMaster.ApplicationCache.GetApplication(applicationId.Id);
                if (application.ApplicationGroup_Id.HasValue)
                {
                    this.ctlBreadcrumb.Add(application.ApplicationGroup_Name, AllApplicationsPage.BuildUrl(application.ApplicationGroup_Id));
                }
                this.ctlBreadcrumb.Add(application.Application_Name, ApplicationOverviewPage.BuildUrl(application.Application_Id));
                // Added to this control after the banner, so the navigation bar renders below it.
                Controls.Add(new ApplicationDropdownNavigationBar { ApplicationId = applicationId.Id });
            }
        }

        /// <summary>
        /// Together with IEnumerable, this Add lets callers fill crumbs with collection-initializer
        /// syntax, e.g. new BuildMasterBanner("Title") { { "Builds", url } }.
        /// </summary>
        public void Add(string name, string href)
        {
            this.ctlBreadcrumb.Add(name, href);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return null;
        }
    }
}
