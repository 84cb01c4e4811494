/*
 * Shows an application's database change scripts as a sortable table with filter dropdowns that
 * are tied to the query string arguments. CreateChildControls first checks the view privilege. It
 * then loads the application and every script once and passes the unfiltered list to
 * GetChangeScriptsTable, which filters, orders, limits and renders the rows. The same list also
 * supplies the group options, the deployable banner visibility and the shown-of-total count. The
 * dropdowns are handed to a SimpleFilter around the table container. The page shows either a
 * prompt to create a release or the table, depending on whether any release exists.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases;
using Privobex.BuildMaster.Web.WebApplication.Resources;
using Privobex.BuildMaster.Web.WebApplication.Handlers;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.Data;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using System;
using System.Linq;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.ChangeScripts
{
    [ApplicationCanonicalUrl("/change-scripts")]
    [ApplicationNavigationCategory(Controls.CoreLayout.PrimaryApplicationNavigationCategory.ConfigurationAndDatabases)]
    internal sealed class ChangeScriptsOverviewPage : ApplicationSimplePageBase, IPrivilegesValidator
    {
        public static string BuildUrl(int applicationId) => BuildBaseUrl<ChangeScriptsOverviewPage>(applicationId);

        /// <summary>
        /// The value "all" removes the row limit. Any other value goes through ParseInt, and when
        /// that yields null the limit becomes 25.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string Count { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string ReleaseNumber { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string Deployable { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string Group { get; set; }
        /// <summary>
        /// GetChangeScriptsTable compares this against the literals "active", "inactive" and "any",
        /// so only those three values select scripts by their active flag.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string Status { get; set; } = "active";

        protected override void CreateChildControls()
        {
            // Without the view privilege, the page renders only the banner and a message and
            // returns before any data is loaded.
            if (!WebUserContext.CanPerformTask( BuildMasterSecuredTask.ChangeScripts_View, applicationId: this.ApplicationId))
            {
                this.MainContent.Add(
                    new ApplicationNavigationBanner(this.ApplicationId, this.Title),
                    new ContentContainer(InfoBox.Info(new P("You do not have the SqlScripts_ViewContents privilege for this application.")))
                );
                return;
            }

            var data = DB.Applications_GetApplication(this.ApplicationId);
            // The title takes the name from the first extended application row returned.
            this.Title = data.Applications_Extended.First().Application_Name + " SQL Scripts";

            // This one unfiltered list is reused for the table filter, the group options, the
            // deployable banner check and the "(x of y)" title count.
            var allScripts = DB.DatabaseChangeScripts_GetChangeScripts(this.ApplicationId, null, (YNIndicator)true, null);

            var releaseNumber = this.ReleaseNumber;

            // Count maps to the row limit like this: "all" gives null and no limit, "100" gives
            // 100, and a missing value gives 25.
            var ctlScriptContainer = GetChangeScriptsTable(this.ApplicationId, releaseNumber, this.Status, this.Count == "all" ? null : (int?)(Privobex.AH.ParseInt(this.Count) ?? 25), this.Deployable, this.Group, allScripts);

            var ddlCount = new Select(
                from n in new[] { 25, 50, 100, 250, 500, 1000 }
                select new Option(n.ToString()),
                new Option("all", "all")
            );

            var releases = DB.Releases_GetReleasesSlim(this.ApplicationId, stageId: null);

            // The "any" option carries an empty string, which GetChangeScriptsTable treats as no
            // release filter through IsNullOrEmpty. The deployable and group dropdowns use the
            // same convention.
            var ddlRelease = new Select(
                new Option("any", ""),
                from r in releases
                select new Option(r.Release_Name, r.Release_Number)
            );

            var ddlStatus = new Select(
                new Option("active", "active"),
                new Option("inactive", "inactive"),
                new Option("any", "any")
            );

            var ddlDeployable = new Select(
                new Option("any", ""),
                from d in data.Deployables_Extended orderby d.Deployable_Name select new Option(d.Deployable_Name, d.Deployable_Name)
            );

            // The group options come from the loaded scripts rather than a separate lookup. Blank
            // or whitespace names are dropped, and the rest are deduplicated and sorted.
            var ddlGroup = new Select(
                new Option("any", ""),
                from d in allScripts.Select(d => d.Group_Name).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct() orderby d select new Option(d, d)
            );

            // Each key equals the name of a query string property on this page, pairing every
            // dropdown with the argument it sets.
            var ctlFilter = new SimpleFilter(ctlScriptContainer)
            {
                { "Count", ddlCount },
                { "ReleaseNumber", ddlRelease },
                { "Status", ddlStatus },
                { "Deployable", ddlDeployable },
                { "Group", ddlGroup }
            };
            // The stupidtable client resource must be on the page for the bindTable script
            // rendered below to sort the table.
            this.IncludeClientResource(WebResources.stupidtable);
            this.HeadContent.Add(ctlFilter);

            // The Deployable filter appears only when some loaded script has a deployable id or
            // the legacy deployables setting is on.
            this.MainContent.Add(
                new ApplicationNavigationBanner(this.ApplicationId, this.Title,
                    new BannerSection("Count:", ddlCount),
                    new BannerSection("Release:", ddlRelease),
                    new BannerSection("Status:", ddlStatus),
                    new BannerSection("Deployable:", ddlDeployable) { Visible = allScripts.Any(s => s.Deployable_Id.HasValue) || BuildMasterConfig.Legacy.Deployables },
                    new BannerSection("Group:", ddlGroup)
                ),
                new ContentContainer(
                    new ISimpleControl[]
                    {
                        new InfoBox(
                            new P("There must be at least one release for this application in order to create an change script."),
                            new ActionButtonContainer(
                                new OpenModalButtonLink(SelectReleaseTemplatePage.BuildUrl(this.ApplicationId, null, null, null), "Create Release")
                            )
                            {
                                // The Create Release button is shown only to users who can manage
                                // releases.
                                Visible = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Releases_Manage, applicationId: this.ApplicationId)
                            }
                        )
                        {
                            // The info box and the script table have opposite visibility
                            // conditions, so with zero releases only the prompt to create one is
                            // shown.
                            Visible = releases.Count == 0
                        },
                        new SimplePageControl(
                            ctlScriptContainer,
                            new ActionButtonContainer(
                                new LeftAlignedButtonContainer(
                                    new OpenModalButtonLink(DownloadChangeScriptPackagePage.BuildUrl(this.ApplicationId), "Download Deployment Tool")
                                    {
                                        Classes = { "button", "solid", "grey" }
                                    },
                                    new ButtonLink(DownloadChangeScriptsHandler.BuildUrl(this.ApplicationId), "Download All Scripts")
                                    {
                                        Classes = { "button", "solid", "grey" }
                                    }
                                )
                                {
                                    Visible = WebUserContext.CanPerformTask(BuildMasterSecuredTask.ChangeScripts_View, applicationId: this.ApplicationId)
                                },
                                new OpenModalButtonLink(CreateOrUpdateChangeScriptPage.BuildUrl(this.ApplicationId), "Create SQL Script") { Visible = WebUserContext.CanPerformTask(BuildMasterSecuredTask.ChangeScripts_Manage, applicationId: this.ApplicationId) }
                            ),
                            new RenderJQueryDocReadyDelegator(w =>
                            {
                                // The selector uses the container's ID, which
                                // GetChangeScriptsTable sets to "ctlChangeScripts", so stupidtable
                                // is bound to the table inside that container.
                                w.Write(@"
function bindTable() {
    $('#" + ctlScriptContainer.ID + @" table').stupidtable();
}

// when PartialRender replaces the table, the stupidtable binding is lost; 
// rebind whenever there is a successful ajax request
$(document).ajaxSuccess(function(){
    bindTable();
});

bindTable();
");
                            })
                        )
                        {
                            Visible = releases.Count > 0
                        }
                    }
                )
            );
        }

        /// <summary>
        /// Calls ValidatePrivileges for ApplicationView, then filters the preloaded list in memory
        /// instead of querying again. It returns a titled container holding the table, and a create
        /// link when allowed.
        /// </summary>
        private static TitledContainer GetChangeScriptsTable(int appId, string releaseNumber, string state, int? count, string deployable, string groupName, System.Collections.Generic.IList<DatabaseChangeScripts_Extended> allScripts)
        {
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.ApplicationView, applicationId: appId);

            // A null or empty release, deployable or group argument matches every script. Results
            // are ordered newest release first by numeric release number, then by script name.
            System.Collections.Generic.IEnumerable<DatabaseChangeScripts_Extended> scripts = from s in allScripts
                          where string.IsNullOrEmpty(releaseNumber) || releaseNumber == s.Release_Number
                          where string.IsNullOrEmpty(deployable) || deployable == s.Deployable_Name
                          where string.IsNullOrEmpty(groupName) || groupName == s.Group_Name
                          where 
                            (
                                ((YNIndicator)(state == "active")) & s.Active_Indicator
                            )
                            | 
                            (
                                ((YNIndicator)(state == "inactive")) & !s.Active_Indicator
                            )
                            | (YNIndicator)(state == "any")
                          orderby s.Numeric_Release_Number descending, s.Script_Name
                          select s;

            // Take runs after the ordering, so a limit of 25 keeps the 25 scripts from the highest
            // release numbers.
            if (count != null)
                scripts = scripts.Take(count.Value);

            // Unlike the banner check, this looks only at the filtered and limited scripts. The
            // Deployable column can therefore be hidden even when the Deployable filter is shown.
            bool showDeployables = BuildMasterConfig.Legacy.Deployables || scripts.Any(s => s.Deployable_Id.HasValue);

            // The data-sort attributes tell stupidtable how to compare each column. The last
            // header cell is empty because it sits above the action links.
            var table = new StyledTable(
                new StyledTableHeaderRow(
                    new StyledTableHeaderCell("Script") { Attributes = { { "data-sort", "string" } } },
                    new StyledTableHeaderCell("Deployable") { Attributes = { { "data-sort", "string" } }, Visible = showDeployables },
                    new StyledTableHeaderCell("Group") { Attributes = { { "data-sort", "string" } } },
                    new StyledTableHeaderCell("Release") { Attributes = { { "data-sort", "int" } } },
                    new StyledTableHeaderCell("Last Modified") { Attributes = { { "data-sort", "string" } } },
                    string.Empty
                )
            )
            {
                ID = "tblChangeScripts"
            };

            // The three privileges control different things. View turns the name into a link,
            // Manage enables edit and create, and Execute enables deploy.
            var allowEdit = WebUserContext.CanPerformTask(BuildMasterSecuredTask.ChangeScripts_View, applicationId: appId);
            var allowCreateExecute = WebUserContext.CanPerformTask(BuildMasterSecuredTask.ChangeScripts_Manage, applicationId: appId);
            var allowExecute = WebUserContext.CanPerformTask(BuildMasterSecuredTask.ExecuteChangeScripts, applicationId: appId);

            // This counts the rows actually rendered, which drives the empty-table message and the
            // title count.
            int row = 0;
            foreach (var script in scripts)
            {
                // Counting happens inside the loop because scripts is a deferred query, and its
                // size is never taken separately.
                row++;
                table.Rows.Add(
                    new StyledTableRow(
                        new StyledTableCell(
                            new A(ChangeScriptPage.BuildUrl(appId, script.Script_Id), script.Script_Name) { Visible = allowEdit },
                            new Span(script.Script_Name) { Visible = !allowEdit }
                        ),
                        new StyledTableCell(script.Deployable_Name) { Visible = showDeployables },
                        new StyledTableCell(script.Group_Name),
                        new StyledTableCell(new A(ReleaseOverviewPage.BuildUrl(appId, script.Release_Id), script.Release_Name))
                        { 
                            // The sort value overrides the displayed release name, so the int sort
                            // follows release order rather than the name text.
                            Attributes = { { "data-sort-value", script.Numeric_Release_Number.ToString() } }
                        },
                        new StyledTableCell(WUtil.FormatFriendlyUserActionTime(script.ModifiedBy_User_Name, script.ModifiedOn_Date))
                        {
                            Attributes = { { "data-sort-value", script.ModifiedOn_Date.ToString("s") } }
                        },
                        new ActionButtonContainer(
                            new ModalHyperLink(CreateOrUpdateChangeScriptPage.BuildUrl(appId, script.Script_Id), "edit") { UpdateOnClose = table, Visible = allowCreateExecute },
                            new Span(" | ") { Visible = allowCreateExecute && allowExecute },
                            new ModalHyperLink(ExecuteChangeScriptPage.BuildUrl(script.Script_Id), "deploy") { UpdateOnClose = table, Visible = allowExecute }
                        )
                    )
                );
            }

            if (row == 0)
                table.Rows.Add(new StyledTableRow("There are no change scripts to display."));

            // For example, 12 rendered rows out of 40 loaded scripts gives "Change Scripts
            // Overview (12 of 40)". The total includes inactive scripts, so with the default
            // active filter the suffix appears whenever any inactive script exists.
            var rowCountInfo = (row != allScripts.Count) ? $"({row} of {allScripts.Count})" : string.Empty;
            var titleText = $"Change Scripts Overview {rowCountInfo}";

            return new TitledContainer(
                new TitledContainerHeading(titleText,
                    new ActionButtonContainer(
                        new ModalHyperLink(CreateOrUpdateChangeScriptPage.BuildUrl(appId), "create") { UpdateOnClose = table }
                    )
                    {
                        Visible = allowCreateExecute
                    }
                ),
                table
            )
            {
                // The client script finds the table by this ID.
                ID = "ctlChangeScripts"
            };
        }

        /// <summary>
        /// The explicit interface implementation has an empty body. This page's privilege checks
        /// run in CreateChildControls and GetChangeScriptsTable.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
