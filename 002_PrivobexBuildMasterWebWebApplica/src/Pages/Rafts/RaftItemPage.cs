/*
 * Base class for pages that act on a single raft item named by the RaftItemId query argument. It
 * exposes that id's raft, name, type and application as shortcuts. It opens the raft repository,
 * narrowing it to the item's application when the item is not global. It also builds the page
 * banner. The admin view gets an administration breadcrumb, application items get application
 * navigation with a section link chosen by item type, and global items get a plain breadcrumb.
 */
using System.Threading.Tasks;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration;
using Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines;
using Privobex.BuildMaster.Web.WebApplication.Pages.ReleaseTemplates;
using Privobex.BuildMaster.Web.WebApplication.Pages.Scripts;
using Privobex.BuildMaster.Web.WebApplication.Pages.TextTemplates;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Rafts
{
    internal abstract class RaftItemPage : BuildMasterSimplePage
    {
        [RaftItemIdQueryStringArgument]
        public RaftItemId RaftItemId { get; set; }

        protected RaftId RaftId => this.RaftItemId.RaftId;
        protected string ItemName => this.RaftItemId.ItemName;
        protected RaftItemType ItemType => this.RaftItemId.ItemType;
        protected ApplicationId ApplicationId => this.RaftItemId.ApplicationId;

        /// <summary>
        /// For a global item the factory's repository is returned directly. Otherwise a repository
        /// scoped to the application name is obtained and the unscoped one is disposed. Either way
        /// the caller owns the returned repository and must dispose it.
        /// </summary>
        protected async Task<RaftRepository2> CreateRaftAsync()
        {
            var raft = await Factory.CreateRaftAsync(this.RaftId);
            if (this.ApplicationId.IsGlobal)
                return raft;

            var scopedRaft = await raft.GetProjectScopedRaftRepositoryAsync(this.ApplicationId.Name);
            raft.Dispose();
            return scopedRaft;
        }

        protected ISimpleControl CreateBannerControl(string title, bool adminView, params BannerSection[] bannerSections)
        {
            // An explicit null passed for the params array is replaced by an empty array, so the
            // banner constructors always get an array.
            bannerSections ??= new BannerSection[0];

            // The admin view is checked first, so it takes precedence over application scope.
            if (adminView)
            {
                return new BreadcrumbBanner(bannerSections)
                {
                    { "Administration", AdministrationOverviewPage.BuildUrl() },
                    { "Rafts", ListRaftsPage.BuildUrl() },
                    { "Items", ListRaftItemsPage.BuildUrl(this.RaftId, this.ApplicationId) },
                    title
                };
            }
            else if (this.ApplicationId.IsNotGlobal)
            {
                var nav = new ApplicationNavigationBanner(
                    this.ApplicationId.Id,
                    this.ApplicationId.Name,
                    title,
                    bannerSections
                );

                // Plans, PowerShell platforms and secure resources all sit under the Scripts
                // section; item types not listed add no section link.
                switch (this.ItemType)
                {
                    case RaftItemType.Plan:
                    case RaftItemType.PowerShellPlatform:
                    case RaftItemType.SecureResource:
                        nav.Add("Scripts", ListScriptsPage.BuildUrl(this.ApplicationId));
                        break;
                    case RaftItemType.TextTemplate:
                        nav.Add("Text Templates", TextTemplatesOverviewPage.BuildUrl(this.ApplicationId));
                        break;
                    case RaftItemType.Pipeline:
                        nav.Add("Pipelines", ListPipelinesPage.BuildUrl(this.ApplicationId));
                        break;
                    case RaftItemType.ReleaseTemplate:
                        nav.Add("Release Templates", ListReleaseTemplatesPage.BuildUrl(this.ApplicationId));
                        break;
                }

                return nav;
            }
            else
            {
                var bc = new BreadcrumbBanner(bannerSections);

                // Only script-type items and pipelines get a section crumb here; text templates
                // and release templates go straight to the title.
                switch (this.ItemType)
                {
                    case RaftItemType.Plan:
                    case RaftItemType.PowerShellPlatform:
                    case RaftItemType.SecureResource:
                        bc.Add("Scripts", ListScriptsPage.BuildUrl());
                        break;
                    case RaftItemType.Pipeline:
                        bc.Add("Pipelines", ListPipelinesPage.BuildUrl());
                        break;
                }

                // Added after any section crumb so the title is the last entry in the trail.
                bc.Add(title);

                return bc;
            }
        }
    }
}
