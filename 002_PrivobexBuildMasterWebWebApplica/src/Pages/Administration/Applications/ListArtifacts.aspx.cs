/*
 * Lists build artifacts filtered by optional query-string arguments: row count, application,
 * release and build. SimpleFilter binds each argument to a dropdown by property name. The release
 * and build dropdowns only offer real choices once the application, or the application and
 * release, are set. The query result fills a table with one "view" link per row, and notes above
 * it describe the configured storage mode, with a button that opens the settings modal.
 */
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Applications;
using System.Threading.Tasks;
using System.Web;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases;
using Privobex.BuildMaster.Web.WebApplication.Pages.SecureResources;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Applications
{
    [CanonicalUrl("/administration/artifacts/overview")]
    [PageTitle("Artifacts Overview")]
    [Privobex.Security.SecuredTaskRequired(BuildMasterSecuredTask.ViewArtifacts)]
    internal sealed class ListArtifactsPage : BuildMasterSimplePage
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ListArtifactsPage>();

        /// <summary>
        /// Count stays a string because it may be the literal "all" as well as a number.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string Count { get; set; }
        /// <summary>
        /// These values come from the query string when the page is built and drive both the
        /// artifact query and the cascading dropdown options.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? ApplicationId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string ReleaseNumber { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public string BuildNumber { get; set; }

        /// <summary>
        /// Yields an "any" option with an empty value first, then the given options in order.
        /// Enumeration is lazy, so the source query runs only when the result is iterated.
        /// </summary>
        internal static IEnumerable<Option> WithAny(IEnumerable<Option> options)
        {
            yield return new Option("any", "");

            foreach (var option in options)
                yield return option;
        }
        protected override void CreateChildControls()
        {
            // The numeric options use their text as the value, which the Count parsing below reads
            // back. "all" is added as an extra option.
            var ddlCount = new Select(
                from n in new[] { 25, 50, 100, 250, 500, 1000 }
                select new Option(n.ToString()),
                new Option("all", "all")
            );

            // An application is offered only when the current user may perform ViewArtifacts for
            // that application.
            var pnlApplication = new Select2
            {
                Style = "min-width:100px;",
                GetOptions = (val, ctx) => Task.FromResult(
                    WithAny(
                        from a in ApplicationCache.GetApplications(false)
                        where WebUserContext.CanPerformTask(BuildMasterSecuredTask.ViewArtifacts, null, a.Application_Id, null, null)
                        select new Option(a.Application_Name, a.Application_Id.ToString())
                    )
                )
            };
            // When ApplicationId is null the where clause drops every row, so the dropdown offers
            // only "any" until an application is chosen.
            var pnlRelease = new Select2
            {
                Style = "min-width:100px;",
                GetOptions = (val, ctx) => Task.FromResult(
                    WithAny(
                        from r in DB.Releases_GetReleasesSlim(this.ApplicationId, null, null, null)
                        where this.ApplicationId != null
                        select new Option(r.Release_Name, r.Release_Number)
                    )
                )
            };
            // Builds are offered only when both the application and the release number are set.
            // Otherwise only "any" remains.
            var pnlBuild = new Select2
            {
                Style = "min-width:100px;",
                GetOptions = (val, ctx) => Task.FromResult(
                    WithAny(
                        from r in DB.Builds_GetBuilds(this.ApplicationId, ReleaseNumber, null, null)
                        where this.ApplicationId != null && ReleaseNumber != null
                        select new Option(r.Build_Number)
                    )
                )
            };

            // Example: Count "all" passes null, Count "100" passes 100, and a parse result of null
            // falls back to 25.
            var table = DB.Artifacts_GetArtifacts(
                this.ApplicationId,
                ReleaseNumber,
                BuildNumber,
                null,
                Count == "all" ? (int?)null : (AH.ParseInt(Count) ?? 25)
            );

            // The Deployable column appears when the legacy deployables setting is on or any
            // returned row has a deployable. A null header cell and null row cells keep the
            // columns aligned when it is hidden.
            var showDeployableColumn = BuildMasterConfig.Legacy.Deployables || table.Any(a => a.Deployable_Id != null);
            var tables = new StyledTable(
                    new StyledTableHeaderRow("Name", "Created", "Application", showDeployableColumn ? "Deployable" : null, "Release", "Build", new StyledTableHeaderCell())

                )
            {
                ID ="tblArtifacts"
            };
            if (!table.Any())
            {
                // The span of 7 matches the header width when the Deployable column is present.
                tables.Rows.Add(new StyledTableRow(new StyledTableCell("There are no artifacts in the system that match the specified criteria.") { ColumnSpan = 7 }));
            }
            foreach (BuildArtifacts_Extended dr in table)
            {
                // A missing artifact or deployable name shows as "-". The view link is hidden when
                // the user lacks ViewArtifacts for that row's application.
                tables.Rows.Add(new StyledTableRow(
                    dr.Artifact_Name ?? "-",
                    WUtil.FormatUtcDateTime(dr.Created_Date),
                    dr.Application_Name,
                    showDeployableColumn ? dr.Deployable_Name ?? "-" : null,
                    dr.Release_Number,
                    dr.Build_Number,
                    new ActionButtonContainer(
                        new SecuredModalHyperLink()
                        {
                            Tasks = new[] { BuildMasterSecuredTask.ViewArtifacts },
                            ApplicationId = dr.Application_Id,
                            HideIfUnauthorized = true,
                            Href = ArtifactDetailsPage.BuildUrl(dr.Build_Id, dr.Artifact_Name),
                            InnerText = "view"
                        }
                    )
                ));
            }

            // The keys use nameof, so they stay in step with the query-string property names if
            // those are renamed.
            var filter = new SimpleFilter(tables)
            {
                { nameof(this.Count), ddlCount },
                { nameof(this.ApplicationId), pnlApplication },
                { nameof(this.ReleaseNumber), pnlRelease },
                { nameof(this.BuildNumber), pnlBuild },
            };
            this.HeadContent.Add(filter);

            // The filter dropdowns are placed in the banner. Exactly one storage-mode note is
            // visible, chosen by the current ArtifactStorageMode.
            this.MainContent.Add(
                new SimpleAdministrationBanner(
                    this.Title,
                    new BannerSection("Count:", ddlCount),
                    new BannerSection("Application:", pnlApplication),
                    new BannerSection("Release:", pnlRelease),
                    new BannerSection("Build:", pnlBuild)
                ),
                new ContentContainer(
                    new InfoBox(InfoBoxType.Info,
                        new P("Artifacts are being hosted in a ProGet asset directory (",new A(ListSecureResourcesPage.BuildUrl(), BuildMasterConfig.Artifacts.SecureResourceName),").")
                        ) {Visible = BuildMasterConfig.Artifacts.Mode == ArtifactStorageMode.ProGetAssetDirectory },
                    new P("Artifacts are being stored on disk (", new Element("code", BuildMasterConfig.Artifacts.BasePath), ")") { Visible = BuildMasterConfig.Artifacts.Mode == ArtifactStorageMode.File },
                    new P("Artifacts are ", new B("disabled"), ", but previously-created artifacts are still accessible under ", new Element("code", BuildMasterConfig.Artifacts.BasePath)) { Visible = BuildMasterConfig.Artifacts.Mode == ArtifactStorageMode.Disabled },
                    new P("Note that these settings can be overridden at an application-level."),
                    new ActionButtonContainer(new ButtonLink(ConfigureArtifactSettingsPage.BuildUrl(), "Change Settings").ToModalLink()),
                    tables
                )
            );
        }
    }
}
