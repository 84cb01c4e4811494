/*
 * Builds a dashboard of applications the current user may view, grouped by application group,
 * where each application shows the latest execution in every environment its pipelines target. The
 * group, build-status and active filters arrive as query-string properties and are shown as three
 * dropdowns bound by SimpleFilter. CreateChildControlsAsync loads groups, executions, environments
 * and pipelines from one database context, joins them in memory with a single LINQ query, then
 * renders one titled table per group. An optional section lists inactive applications with a
 * restore action, which posts to RestoreApplication.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using ButtonLinks = Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages
{
    [PageTitle("All Applications")]
    [CanonicalUrl("/all-applications")]
    internal sealed class AllApplicationsPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        [QueryStringArgument(IsOptional = true)]
        public int? ApplicationGroupId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string BuildStatus { get; set; }
        [YNQueryStringArgument(IsOptional = true)]
        public bool? IncludeInactive { get; set; }

        /// <summary>
        /// Each argument is keyed by its property name, so the generated URL binds back onto the
        /// matching query-string property of this page.
        /// </summary>
        public static string BuildUrl(int? applicationGroupId = null, string buildStatus = null, bool? includeInactive = null) => HttpArgumentProvider.BuildUrl<AllApplicationsPage>(Arg(nameof(ApplicationGroupId), applicationGroupId), Arg(nameof(BuildStatus), buildStatus), Arg(nameof(IncludeInactive), includeInactive));

        protected async override Task CreateChildControlsAsync()
        {
            ApplicationCache.Invalidate();

            using (var db = new DB.Context())
            {
                // Keyed by group id so groups can be looked up later when naming query results;
                // the indexer assignment lets a repeated id overwrite the earlier entry instead of
                // throwing.
                var appGroupInfo = new SortedList<int, ApplicationGroups>();
                foreach (var appGroup in await db.ApplicationGroups_GetApplicationGroupsAsync())
                    appGroupInfo[appGroup.ApplicationGroup_Id] = appGroup;

                // The same chain drives both the full path names in the dropdown and titles and
                // the descendant test in the group filter.
                var groupChain = new ApplicationGroupChain(appGroupInfo);

                var ctlAllApplications = new Div { ID = "ctlAllApplications", Class = "all-applications2" };
                // Options are sorted by full path name, and each value is the group id as a
                // string; "any" carries an empty value.
                var ddlAppGroup = new Select(
                    new Option("any", string.Empty),
                    from a in (from g in appGroupInfo.Values select new { g, name = BuildGroupName(groupChain, g) }).OrderBy(a => a.name)
                    select new Option(a.name, a.g.ApplicationGroup_Id.ToString())
                );
                var ddlBuildStatus = new Select(
                    new Option("any", string.Empty),
                    new Option("Failed Only", "Failed Only"),
                    new Option("Successful Only", "Successful Only")
                );
                // Blank and "Y" match the Y/N form expected by the YNQueryStringArgument on
                // IncludeInactive.
                var ddlIncludeInactive = new Select(
                    new Option("active", ""),
                    new Option("all", "Y")
                );

                // The filter ties each dropdown to the query-string name of its property, so a
                // selection reloads the page with that argument set.
                var c = new SimpleFilter(ctlAllApplications)
                {
                    { nameof(ApplicationGroupId), ddlAppGroup },
                    { nameof(BuildStatus), ddlBuildStatus },
                    { nameof(IncludeInactive), ddlIncludeInactive },
                };

                this.HeadContent.Add(c);

                var allApplications = ApplicationCache.GetApplications(false);

                // The dropdown's selected value narrows the execution query by group at the
                // database level; the LINQ query below filters applications separately.
                var applicationLatestEnvironmentExecutions = await db.Applications_GetLatestEnvironmentExecutionsAsync(null, AH.ParseInt(ddlAppGroup.SelectedValue));
                var allEnvironments = await db.Environments_GetEnvironmentsAsync();

                // Maps application id to the distinct set of pipeline definitions it uses.
                // Pipelines the cache cannot resolve are dropped, and applications with no
                // pipelines get no entry, so the lookup below returns null and they show no
                // environments.
                var allAppPipelines = (await db.Pipelines_GetPipelinesUsedByApplicationsAsync()).GroupBy(p => p.Application_Id).ToDictionary(
                    g => g.Key,
                    g =>
                        g.Select(p => PipelineCache.GetPipeline(p.Application_Id, p.Pipeline_Name).Pipeline)
                        .Where(p => p != null)
                        .ToHashSet()
                );

                // The explicit Func on the last branch gives the conditional expression a type the
                // lambdas can convert to. For example, "Failed Only" keeps only rows with status
                // code "E", and any other value keeps every row.
                var buildStatusFilter =
                    BuildStatus == "Failed Only" ? r => r.ExecutionStatus_Code == "E" :
                    BuildStatus == "Successful Only" ? r => r.ExecutionStatus_Code != "E" :
                    new Func<Applications_LatestEnvironmentExecutions, bool>(r => true);

                // A chosen group also matches applications in its descendant groups, and ungrouped
                // applications drop out whenever a group is chosen. An application's environments
                // are those whose name matches, ignoring case, any target of any stage in its
                // pipelines, kept in the order Environments_GetEnvironmentsAsync returns.
                // Ungrouped applications share key 0, which finds no group unless one has id 0, so
                // their title is "Ungrouped". Ordering by a null name puts that group first.
                var groupedApplications =
                    from a in allApplications
                    where this.ApplicationGroupId == null || (a.ApplicationGroup_Id != null && groupChain.IsDescendantOfGroup(this.ApplicationGroupId.Value, a.ApplicationGroup_Id.Value))
                    where WebUserContext.CanPerformTask(BuildMasterSecuredTask.ApplicationView, applicationId: a.Application_Id)
                    join exec in applicationLatestEnvironmentExecutions on a.Application_Id equals exec.Application_Id into latestExecutions
                    let usedEnvironments =
                        (from env in allEnvironments
                         let appPipelines = allAppPipelines.GetValueOrDefault(a.Application_Id)
                         where appPipelines != null
                         let pipelineEnvs = from p in appPipelines
                                            from s in p.Stages
                                            from t in s.Targets
                                            select t.EnvironmentName
                         where pipelineEnvs.Contains(env.Environment_Name, StringComparer.OrdinalIgnoreCase)
                         select env).ToList()
                    let environmentExecutions =
                        (from env in usedEnvironments
                         join lex in latestExecutions on env.Environment_Id equals lex.Environment_Id into executions
                         select new { Environment = env, Execution = executions.Where(buildStatusFilter).FirstOrDefault() }
                        ).ToList()
                    group new { Application = a, EnvironmentExecutions = environmentExecutions } by a.ApplicationGroup_Id.GetValueOrDefault() into grouped
                    let g = new
                    {
                        Group = appGroupInfo.GetValueOrDefault(grouped.Key),
                        Apps = grouped
                    }
                    orderby g.Group?.ApplicationGroup_Name
                    select g;
                // Renders one titled container per group, in the order set by the query.
                foreach (var groups in groupedApplications)
                {
                    var table = new StyledTable();

                    bool groupHasVisibleApplications = false;

                    foreach (var group in groups.Apps)
                    {
                        groupHasVisibleApplications = true;

                        // Tracks whether any environment had a matching execution, which decides
                        // whether the timeline or the no-executions message is shown.
                        var timeline = new Timeline3 { DisplayTriangles = false };
                        var hasAnyExecutions = false;

                        foreach (var items in group.EnvironmentExecutions)
                        {
                            var item = new Timeline3Item { Title = items.Environment.Environment_Name };

                            // Null when no execution for this environment passed the build-status
                            // filter, so the environment still appears but is marked not
                            // applicable.
                            if (items.Execution == null)
                            {
                                item.Status = StatusType.NotApplicable;
                            }
                            else
                            {
                                hasAnyExecutions = true;
                                // The run state is checked before the status code, so an execution
                                // in state "X" shows as loading even if its status code is "E".
                                // Only finished executions fall through to the failed, warning or
                                // success mapping.
                                if (items.Execution.ExecutionRunState_Code == "X")
                                    item.Status = StatusType.Loading;
                                else if (items.Execution.ExecutionRunState_Code == "P")
                                    item.Status = StatusType.Pending;
                                else if (items.Execution.ExecutionStatus_Code == "E")
                                    item.Status = StatusType.Failed;
                                else if (items.Execution.ExecutionStatus_Code == "W")
                                    item.Status = StatusType.Warning;
                                else
                                    item.Status = StatusType.Success;
                                // Release, build and time details are added only when a build
                                // number is present; otherwise the item shows just its status.
                                if (!string.IsNullOrEmpty(items.Execution.Build_Number))
                                {
                                    // Each link is checked separately: build and release links
                                    // need ApplicationView, while the execution time link needs
                                    // ExecutionView, so a user can see some links as plain text
                                    // and others as anchors.
                                    var bn = CreateLinkOrText("Bld " + items.Execution.Build_Number, BuildOverviewPage.BuildUrl(items.Execution), BuildMasterSecuredTask.ApplicationView, group.Application.Application_Id);
                                    var rn = CreateLinkOrText(items.Execution.Release_Name, ReleaseOverviewPage.BuildUrl((ApplicationId)items.Execution.Application_Id, items.Execution.Release_Id), BuildMasterSecuredTask.ApplicationView, group.Application.Application_Id);
                                    var t = CreateLinkOrText(WUtil.FormatUtcDateTime(items.Execution.ExecutionStart_Date, DateTimeFormat.Friendly), ExecutionDetailsPage.BuildUrl(items.Execution.Execution_Id), BuildMasterSecuredTask.ExecutionView, group.Application.Application_Id);
                                    item.AddItems(
                                        new Li(rn, " - ", bn),
                                        new Li(t)
                                    );
                                }
                            }

                            timeline.AddItems(item);
                        }

                        table.Rows.Add(new StyledTableRow(
                            new A(group.Application.Application_Name) { Href = ApplicationOverviewPage.BuildUrl(group.Application.Application_Id) },
                            new StyledTableCell(
                                new Div(timeline) { Visible = hasAnyExecutions },
                                new Div("There are no executions recorded for this application.") { Class = "no-executions", Visible = !hasAnyExecutions }
                            )
                        ));
                    }

                    // The title uses the full ancestor path, for example "Parent > Child".
                    ctlAllApplications.Controls.Add(
                        new TitledContainer(
                            BuildGroupName(groupChain, groups.Group),
                            table,
                            new P("There are no applications with executions to display.") { Visible = !groupHasVisibleApplications }
                        )
                    );
                }

                // Unlike the main list, this section matches the group id exactly, so inactive
                // applications in child groups are not listed.
                if (this.IncludeInactive == true)
                {
                    // GetApplications(true) is the call that can return inactive rows; the main
                    // list above used false.
                    var apps =
                        (from a in ApplicationCache.GetApplications(true)
                         where a.Active_Indicator == false
                         where this.ApplicationGroupId == null || this.ApplicationGroupId == a.ApplicationGroup_Id
                         select a).ToList();

                    var table = new StyledTable(new StyledTableHeaderRow("Name", "Deleted", ""));
                    foreach (var app in apps)
                    {
                        table.Rows.Add(new StyledTableRow(
                            new A(ApplicationOverviewPage.BuildUrl(app.Application_Id), app.Application_Name),
                            WUtil.FormatFriendlyUserActionTime(app.ModifiedBy_User_Name, app.ModifiedOn_Date, DateTimeFormat.Default),
                            new ActionButtonContainer(
                                new ActionHyperLink(ActionHandlerDirective.CreateAsync<int>(RestoreApplication, app.Application_Id), "restore")
                            )
                        ));
                    }

                    ctlAllApplications.Controls.Add(
                        new TitledContainer(
                            "Inactive Applications",
                            table,
                            new P("There are no inactive applications at this scope.") { Visible = apps.Count == 0 }
                        )
                    );
                }

                // The info box depends on the unfiltered cache count, so it appears only when the
                // system has no applications at all. The Create Application button is shown to
                // users who can perform ApplicationDelete.
                this.MainContent.Add(
                    new Banner(
                        "Applications",
                        new BannerSection("Group:", ddlAppGroup),
                        new BannerSection("Status:", ddlBuildStatus),
                        new BannerSection("Active:", ddlIncludeInactive)
                    ),
                    new ContentContainer(
                        new InfoBox(new P("There are no applications in the system, use the Create Application button to add one.")) { BoxType = InfoBoxType.Information, Visible = allApplications.Count == 0 },
                        new ActionButtonContainer(new ButtonLinks.ButtonLink(CreateNewApplicationPage.BuildUrl(), "Create Application")) { Visible = WebUserContext.CanPerformTask(BuildMasterSecuredTask.ApplicationDelete) },
                        ctlAllApplications
                    )
                );
            }
        }

        /// <summary>
        /// ForceManualTaskValidation pairs with the explicit privilege check on the first line: the
        /// method checks ApplicationDelete itself before reactivating the application.
        /// </summary>
        [AjaxMethod]
        [ForceManualTaskValidation]
        private static Task RestoreApplication(int id)
        {
            UserContext.Current.ValidatePrivileges(BuildMasterSecuredTask.ApplicationDelete);
            return DB.Applications_ReactivateApplicationAsync(id);
        }
        /// <summary>
        /// Users without the task get the text HTML-encoded as a literal, so names containing
        /// characters such as "&lt;" display as text and are not read as markup.
        /// </summary>
        private ISimpleControl CreateLinkOrText(string text, string url, BuildMasterSecuredTask task, int applicationId)
        {
            if (WebUserContext.CanPerformTask(task, applicationId: applicationId))
                return new A(text) { Href = url };
            else
                return new LiteralHtml(System.Net.WebUtility.HtmlEncode(text));
        }

        /// <summary>
        /// Ungrouped applications come through with a null group and get a fixed label. The
        /// ancestor list is reversed before joining, so if GetAncestors yields Web then Products,
        /// the title reads "Products &gt; Web".
        /// </summary>
        private static string BuildGroupName(ApplicationGroupChain groupChain, ApplicationGroups group)
        {
            if (group == null)
                return "Ungrouped";
            return string.Join(" > ", groupChain.GetAncestors(group.ApplicationGroup_Id).Select(a => a.ApplicationGroup_Name).Reverse());
        }

        /// <summary>
        /// Left empty, so the page has no page-level privilege check; visibility is decided per
        /// application with CanPerformTask during rendering.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }

        /// <summary>
        /// Adds the stylesheet this page uses for its layout classes.
        /// </summary>
        protected override void AddSideBySideResources()
        {
            base.IncludeClientResource(new StylesheetResource("/pages/allapplicationspage.cs.css"));
        }
    }
}
