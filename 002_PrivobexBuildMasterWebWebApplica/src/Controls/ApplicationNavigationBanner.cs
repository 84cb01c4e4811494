/*
 * Renders the header for application-scoped pages: a breadcrumb banner (optional group, then
 * application, then any extra crumbs) followed by the application's dropdown navigation bar. Every
 * constructor chains to the four-argument one. That constructor looks the application up in
 * ApplicationCache, builds the shared crumbs and adds both child controls. The execution-specific
 * overloads append their crumbs only after it has run, so those always follow the application
 * crumb. The Add overloads let callers append more crumbs fluently, and WriteHtml emits only the
 * children.
 */
using System;
using System.Collections;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.WebApplication.Pages;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications.ChangeScripts;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    /// <summary>
    /// Implementing IEnumerable lets C# collection initializers call the Add overloads below;
    /// actually enumerating the banner throws NotSupportedException.
    /// </summary>
    internal sealed class ApplicationNavigationBanner : Element, IEnumerable
    {
        public ApplicationNavigationBanner(ApplicationId applicationId, string bannerTitle, params BannerSection[] bannerSections)
            : this(applicationId.Id, null, bannerTitle, bannerSections)
        {
        }
        public ApplicationNavigationBanner(int applicationId, string bannerTitle, params BannerSection[] bannerSections)
            : this(applicationId, null, bannerTitle, bannerSections)
        {
        }
        /// <summary>
        /// applicationName may be null, in which case the cached application's name is used.
        /// bannerSections must not be null, but an empty array is accepted.
        /// </summary>
        public ApplicationNavigationBanner(int applicationId, string applicationName, string bannerTitle, params BannerSection[] bannerSections)
            : base("uninclused")
        {
            if (bannerSections == null) throw new ArgumentNullException("bannerSections");

            var application = ApplicationCache.GetApplication(applicationId);
            applicationName = applicationName ?? application.Application_Name;

            this.BreadcrumbBanner = new BreadcrumbBanner(bannerSections);
            this.BreadcrumbBanner.Banner.WrapperCssClasses.Add("application-navigation-banner");

            // The group crumb appears only for applications that belong to a group, and it links
            // to the application list for that group. The application crumb is always added after
            // it.
            if (application.ApplicationGroup_Id != null)
                this.BreadcrumbBanner.Breadcrumb.Add(
                    application.ApplicationGroup_Name,
                    AllApplicationsPage.BuildUrl(application.ApplicationGroup_Id));

            this.BreadcrumbBanner.Breadcrumb.Add(applicationName, ApplicationOverviewPage.BuildUrl(applicationId));
            this.BreadcrumbBanner.Heading.InnerText = bannerTitle;

            // NavBar is added to Controls after the banner, so it renders beneath it.
            this.NavBar = new CoreLayout.ApplicationDropdownNavigationBar { ApplicationId = applicationId };

            this.Controls.Add(this.BreadcrumbBanner, this.NavBar);
        }
        public ApplicationNavigationBanner(int applicationId, string bannerTitle, PipelineStageTargetExecutions_Extended exec, params BannerSection[] sections)
            : this(applicationId, exec.Application_Name, bannerTitle, sections)
        {
            // The release crumb is added only when the execution has a release id. The build crumb
            // on the next line is added in every case.
            if (exec.Release_Id.HasValue)
                this.BreadcrumbBanner.Add("Release " + exec.Release_Name, ReleaseOverviewPage.BuildUrl(exec.Application_Id, exec.Release_Id.Value));
            this.BreadcrumbBanner.Add("Build " + exec.Build_Number, BuildOverviewPage.BuildUrl(exec));
        }
        public ApplicationNavigationBanner(int applicationId, string bannerTitle, PipelineStageDeploymentExecutions_Extended exec, params BannerSection[] sections)
            : this(applicationId, exec.Application_Name, bannerTitle, sections)
        {
            // Same crumb order as the target-execution overload: an optional release crumb, then
            // the build crumb.
            if (exec.Release_Id.HasValue)
                this.BreadcrumbBanner.Add("Release " + exec.Release_Name, ReleaseOverviewPage.BuildUrl(exec.Application_Id, exec.Release_Id.Value));

            this.BreadcrumbBanner.Add("Build " + exec.Build_Number, BuildOverviewPage.BuildUrl(exec));
        }
        public ApplicationNavigationBanner(int applicationId, string bannerTitle, Executions_Related exec, params BannerSection[] sections)
            : this(applicationId, exec.Application_Name, bannerTitle, sections)
        {
            // Mode codes "B", "T" and "S" get release and build crumbs, each only when its id is
            // present, followed by an unlinked crumb with the short creation time. Mode "D"
            // instead gets a link to the change scripts overview. Any other code adds nothing
            // beyond the application crumb.
            if (exec.ExecutionMode_Code == "B" || exec.ExecutionMode_Code == "T" || exec.ExecutionMode_Code == "S")
            {
                if (exec.Release_Id.HasValue)
                    this.BreadcrumbBanner.Add("Release " + exec.Release_Name, ReleaseOverviewPage.BuildUrl(exec.Application_Id, exec.Release_Id.Value));
                if (exec.Build_Id.HasValue)
                    this.BreadcrumbBanner.Add("Build " + exec.Build_Number, BuildOverviewPage.BuildUrl(exec));
                this.BreadcrumbBanner.Add(WUtil.FormatUtcDateTime(exec.CreatedOn_Date, DateTimeFormat.Short));
            }
            else if (exec.ExecutionMode_Code == "D")
            {
                this.Add("Change Scripts", ChangeScriptsOverviewPage.BuildUrl(exec.Application_Id.Value));
            }
        }
        /// <summary>
        /// Passes an empty section array because the main constructor rejects a null one.
        /// </summary>
        public ApplicationNavigationBanner(int applicationId, string bannerTitle, DatabaseChangeScriptExecutions_Extended exec)
            : this(applicationId, exec.Application_Name, bannerTitle, new BannerSection[0])
        {
            this.Add("Change Scripts", ChangeScriptsOverviewPage.BuildUrl(exec.Application_Id));
        }

        public ApplicationNavigationBanner Add(string name, string href)
        {
            this.BreadcrumbBanner.Breadcrumb.Add(name, href);
            return this;
        }
        /// <summary>
        /// href is a delegate, so the URL is built only when add is true. When add is false, the
        /// method returns the banner unchanged.
        /// </summary>
        public ApplicationNavigationBanner Add(string name, Func<string> href, bool add)
        {
            if (add)
                Add(name, href());
            return this;
        }

        public BreadcrumbBanner BreadcrumbBanner { get; }
        public Privobex.Web.Controls.SimpleHtml.Div NavBar { get; }

        /// <summary>
        /// Writes only the child controls (banner, then nav bar), so this element adds no tag of
        /// its own around them.
        /// </summary>
        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            this.WriteInnerHtml(writer);
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            throw new NotSupportedException();
        }
    }
}
