/*
 * Lists releases either for one application or, in global mode, across applications, with count,
 * status, pipeline and optional application or deployable filters. Query-string properties feed a
 * ReleaseList. The same Select instances are registered with a SimpleFilter in the head and shown
 * in the banner. The application context comes from the explicitly implemented
 * IApplicationHandler.ApplicationId and is copied into the public ApplicationId when not global.
 * Privileges are checked inside CreateChildControls rather than in the interface validator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using static Privobex.BuildMaster.Data.DB;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.Layout;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.Web.Handlers;
using Privobex.Web.Controls;
using Privobex.Web.HttpArgs;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases;
using Privobex.Security;
using static Privobex.BuildMaster.Data.DB.Outputs;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Releases
{
    /// <summary>
    /// Global access plus a URL with no application segment lets the page open with no application
    /// chosen.
    /// </summary>
    [CanonicalUrl("/releases")]
    [AllowGlobalAccess]
    internal sealed class ListReleasesPage : BuildMasterSimplePage, IApplicationHandler, IPrivilegesValidator
    {
        /// <summary>
        /// Integer or "all".
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string Count { get; set; }
        /// <summary>
        /// The "any" option posts an empty string, which is passed unchanged to ReleaseStatus.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string Status { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string Pipeline { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string Deployable { get; set; }
        /// <summary>
        /// Kept separate from the public property below; CreateChildControls reads this one through
        /// the interface and reconciles the two.
        /// </summary>
        ApplicationId IApplicationHandler.ApplicationId { get; set; }

        /// <summary>
        /// Hides the base member and binds from the query string, so in global mode it carries the
        /// application picked in the filter.
        /// </summary>
        [IdQueryStringArgument(IsOptional = true)]
        public new ApplicationId ApplicationId { get; set; }

        /// <summary>
        /// Only Status and Pipeline can be preset here; Count and Deployable fall back to the
        /// page's defaults.
        /// </summary>
        public static string BuildUrl(ApplicationId applicationId = default, string status = null, string pipeline = null)
            => BuildUrlBase<ListReleasesPage>(applicationId, Arg(nameof(Status), status), Arg(nameof(Pipeline), pipeline));

        protected override void CreateChildControls()
        {
            // Casting to the interface is needed to reach the explicitly implemented property.
            IApplicationHandler handler = this;
            var appId = handler.ApplicationId;
            // A real application from the handler overrides the query string. In global mode the
            // query-string value from the application filter is kept.
            if (!appId.IsGlobal)
                this.ApplicationId = appId;

            // Falls back to "All" when the name is null, giving "All Releases".
            this.Title = (appId.Name ?? "All") + " Releases";

            // Count "all" gives null (no limit). Any other value uses ParseInt, or 25 when that
            // yields null, so a missing Count gives 25 and "50" gives 50. Application names are
            // shown only in global mode, where rows can come from several applications.
            var list = new ReleaseList
            {
                Count = (this.Count == "all") ? (int?)null : (Privobex.AH.ParseInt(this.Count) ?? 25),
                ReleaseStatus = this.Status,
                ApplicationId = this.ApplicationId,
                PipelineName = Privobex.AH.NullIf(this.Pipeline, string.Empty),
                DeployableName = Privobex.AH.NullIf(this.Deployable, string.Empty),
                ShowApplicationName = appId.IsGlobal
            };

            // In global mode the list offers only applications the user may view, after an
            // empty-valued "any" entry.
            var appSelect = new Select(new Option("any", ""));
            if (appId.IsGlobal)
            {
                appSelect.Controls.AddRange(
                    ApplicationCache.GetApplications().Where(a => WebUserContext.CanPerformTask(BuildMasterSecuredTask.ViewApplication, applicationId: a.Application_Id))
                        .Select(a => new Option(a.Application_Name, a.Application_Id.ToString()))
                );
            }

            // Viewing requires ViewApplication on the application listed, the page's own or one
            // chosen through the query string in global mode. This stands in for the empty
            // ValidatePrivileges.
            if (!this.ApplicationId.IsGlobal)
                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.ViewApplication, applicationId: this.ApplicationId);

            // Numeric options use the number as both text and value; "all" maps to the null count
            // above.
            var countSelect = new Select(
                new[] { 25, 50, 100, 250 }.Select(n => new Option(n.ToString())),
                new Option("all", "all")
            );

            var statusSelect = new Select(
                new Option("any", ""),
                Data.Domains.ReleaseStatus.GetValues().Select(v => new Option(Data.Domains.ReleaseStatus.GetName(v), v))
            );

            // Pipelines are those accessible to the current ApplicationId and are shown as ids
            // relative to it.
            var pipelineSelect = new Select(
                new Option("any", ""),
                BuildMaster.Pipelines.PipelineCache.GetPipelinesAccessibleToApplication(this.ApplicationId).Select(p => new Option(p.ToAppRelativeId(this.ApplicationId)))
            );

            // Deployables are only loaded on an application page; in global mode only "any"
            // remains.
            var deployableSelect = new Select(new Option("any", ""));
            if (!appId.IsGlobal)
            {
                deployableSelect.Controls.AddRange(
                    DB.Applications_GetDeployables(this.ApplicationId).Select(d => new Option(d.Deployable_Name))
                );
            }

            // Each Add key below matches a query-string property name, so a selection is posted
            // back under Count, Status, Pipeline, ApplicationId or Deployable.
            var filter = new SimpleFilter(
                list
            );

            filter.Add("Count", countSelect);
            filter.Add("Status", statusSelect);
            filter.Add("Pipeline", pipelineSelect);

            // These conditions match the banner Visible flags below; change both together.
            if (appId.IsGlobal)
            {
                filter.Add("ApplicationId", appSelect);
            }
            else if (BuildMasterConfig.Legacy.Deployables)
            {
                filter.Add("Deployable", deployableSelect);
            }

            this.HeadContent.Add(filter);

            // The banner reuses the same select instances registered with the filter, so each
            // control is both a banner field and a filter input.
            this.MainContent.Add(
                new BuildMasterBanner(
                    appId,
                    "Releases",
                    new BannerSection("Application:", appSelect) { Visible = appId.IsGlobal },
                    new BannerSection("Count:", countSelect),
                    new BannerSection("Status:", statusSelect),
                    new BannerSection("Pipeline:", pipelineSelect),
                    new BannerSection("Deployable:", deployableSelect) { Visible = !appId.IsGlobal && BuildMasterConfig.Legacy.Deployables }
                ),
                new ContentContainer(
                    list,
                    new ActionButtonContainer(
                        new OpenModalButtonLink { InnerText = "Create Release", Href = SelectReleaseTemplatePage.BuildUrl(this.ApplicationId) }
                    )
                    {
                        // Creating a release needs a specific application and ManageReleases on
                        // it.
                        Visible = !appId.IsGlobal && WebUserContext.CanPerformTask(BuildMasterSecuredTask.ManageReleases, applicationId: this.ApplicationId)
                    }
                )
            );
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {
            // allow globally
        }
    }
}
