/*
 * Renders an application's overview page, or sends the user to the application setup page when the
 * application has no releases and its configuration names a quick-settings template. The page
 * lists up to five active releases in full. When more exist, it adds an AJAX renderer that loads
 * the rest through RenderAdditionalActiveReleases. It also shows the five latest deployed releases
 * and warnings for inactive applications or for having no active releases. Each active release is
 * drawn by the nested ReleaseOverview control, which combines helper controls for issues, database
 * change scripts, variables, release notes and recent builds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using static Privobex.BuildMaster.Data.DB;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.Layout;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications
{
    [CanonicalUrl("/overview")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ViewApplication)]
    [ApplicationNavigationCategory(Controls.CoreLayout.PrimaryApplicationNavigationCategory.Overview)]
    internal sealed class ApplicationOverviewPage : BuildMasterSimplePage, IApplicationHandler
    {
        /// <summary>
        /// Holds the result of a query capped at six active releases; when six come back, the sixth
        /// is removed so the page shows at most five.
        /// </summary>
        private IList<Data.Tables.Releases_Slim> firstSixActiveReleases;

        /// <summary>
        /// The application whose releases, name, description and configuration this page reads;
        /// every query and link on the page uses it.
        /// </summary>
        public ApplicationId ApplicationId { get; set; }

        /// <summary>
        /// Returns the page URL for the given application through the shared base helper.
        /// </summary>
        public static string BuildUrl(int applicationId)
        {
            return BuildUrlBase<ApplicationOverviewPage>(applicationId);
        }

        /// <summary>
        /// Builds the whole page inside one database context, which is also handed to each
        /// ReleaseModel built for the active releases.
        /// </summary>
        protected override async Task CreateChildControlsAsync()
        {
            using (var db = new Context())
            {
                // Asks for six rows so the page can tell whether more than five active releases
                // exist without counting them all.
                firstSixActiveReleases = await db.Releases_GetReleasesSlimAsync(ApplicationId, "Active", 6, null);

                // A one-row query of any status is enough to know whether the application has a
                // release at all.
                var hasAnyReleases = (await db.Releases_GetReleasesSlimAsync(ApplicationId, null, 1, null)).Any();

                if (!hasAnyReleases)
                {
                    // The null-conditional check below covers TryCreate returning no
                    // configuration; in that case no redirect happens.
                    var cfg = Privobex.BuildMaster.Applications.ApplicationConfiguration.TryCreate(this.ApplicationId);
                    if (!string.IsNullOrWhiteSpace(cfg?.QuickSettingsTemplateName))
                    {
                        // Returning right after the redirect skips building any controls for this
                        // request.
                        this.Context.Response.Redirect(Settings.ApplicationSetupPage.BuildUrl(this.ApplicationId));
                        return;
                    }
                }

                var app = ApplicationCache.GetApplication(ApplicationId);

                this.Title = app.Application_Name;

                var mainPanel = new SimplePageControl();
                // Example: with eight active releases the query returns six rows, the renderer is
                // added, and the list is cut to five; the AJAX call later fetches all eight, skips
                // five and renders the remaining three.
                if (firstSixActiveReleases.Count == 6)
                {
                    // The renderer sits in mainPanel, which comes after the release overviews
                    // inside the Active Releases container, so the extra releases appear below the
                    // first five.
                    mainPanel.Controls.Add(
                        new AjaxDelegateRenderer(RenderAdditionalActiveReleases)
                        {
                            QueryStringArguments =
                            {
                                { "appId", this.ApplicationId.Id.ToString() }
                            }
                        }
                    );

                    // Must run after the count check above, or the page could no longer tell that
                    // more than five active releases exist.
                    firstSixActiveReleases.RemoveAt(5);
                }

                this.MainContent.Add(
                    new Controls.Layout.BuildMasterBanner(
                        this.ApplicationId, 
                        app.Application_Name + " Overview", 
                        new Privobex.Web.Controls.Layout.BannerSection[0]
                    ),
                    new Privobex.Web.Controls.Layout.ContentContainer(
                        new Div(new LiteralHtml(MarkdownTextInput.ConvertToHtml(app.Application_Description))),
                        new Privobex.Web.Controls.InfoBox(
                            new P("This application is currently inactive and preserved for historical purposes. ", "It will not appear in any lists or reports throughout BuildMaster."),
                            new P("To re-enable it, visit the ", new A(AdvancedApplicationSettingsPage.BuildUrl(this.ApplicationId), "Advanced Settings"), " page.")
                            {
                                // Only users allowed to manage application options see the link
                                // for re-enabling the application; the first paragraph of the
                                // warning is shown to everyone.
                                Visible = WebUserContext.CanPerformTask(BuildMasterSecuredTask.ManageAppOptions, applicationId: this.ApplicationId)
                            }
                        )
                        {
                            // The whole warning box is shown only for inactive applications.
                            BoxType = Privobex.Web.Controls.InfoBoxType.Warning,
                            Visible = !app.Active_Indicator
                        },
                        new Privobex.Web.Controls.Layout.TitledContainer(
                            new Privobex.Web.Controls.Layout.TitledContainerHeading(
                                "Active Releases",
                                new Privobex.Web.Controls.Layout.ActionButtonContainer(
                                    new ModalHyperLink { InnerText = "create", Href = Pages.Releases.SelectReleaseTemplatePage.BuildUrl(this.ApplicationId), Visible = WebUserContext.CanPerformTask(BuildMasterSecuredTask.AddRelease, applicationId: this.ApplicationId) }
                                )
                            ),
                            firstSixActiveReleases.Select(r => new ReleaseOverview(new Privobex.BuildMaster.DataModels.ReleaseModel(r, db))),
                            mainPanel
                        )
                        {
                            // The Active Releases section is hidden when there are none, and the
                            // box below takes its place; the two visibility tests are exact
                            // opposites.
                            Visible = firstSixActiveReleases.Count > 0
                        },
                        new Controls.ReleaseList()
                        {
                            Count = 5,
                            ReleaseStatus = "Deployed",
                            ApplicationId = this.ApplicationId,
                            PipelineName = null,
                            DeployableName = null
                        },
                        new Privobex.Web.Controls.InfoBox(
                            new P("There are currently no active releases. ", new A(Releases.ListReleasesPage.BuildUrl(this.ApplicationId), "Show all releases"), " or ", new ModalHyperLink(Pages.Releases.SelectReleaseTemplatePage.BuildUrl(this.ApplicationId), "create a new release"), "."),
                            new Privobex.Web.Controls.Layout.ActionButtonContainer(
                                new Privobex.Web.Controls.ButtonLinks.OpenModalButtonLink(Pages.Releases.SelectReleaseTemplatePage.BuildUrl(this.ApplicationId), "Create Release")
                            )
                            {
                                // Only the Create Release button depends on the AddRelease
                                // permission; the text and links in the paragraph above are always
                                // visible.
                                Visible = WebUserContext.CanPerformTask(BuildMasterSecuredTask.AddRelease, applicationId: this.ApplicationId)
                            }
                        )
                        {
                            // Shown only when no active releases exist, which is the opposite of
                            // the Active Releases container's condition.
                            Visible = firstSixActiveReleases.Count == 0
                        }
                    )
                );
            }
        }

        /// <summary>
        /// Called back by the AjaxDelegateRenderer added in CreateChildControlsAsync; it reads the
        /// application id from the appId query-string argument that renderer sets.
        /// </summary>
        [AjaxMethod]
        private static async Task RenderAdditionalActiveReleases(HttpContext context)
        {
            using (var db = new Context())
            {
                // No row limit here, unlike the six-row query on the page; int.Parse throws if
                // appId is missing or not a number.
                var releases = await db.Releases_GetReleasesSlimAsync(int.Parse(context.Request.QueryString["appId"]), "Active", null, null);
                // Skips the five releases already drawn on the page, so only the sixth and later
                // ones are rendered here.
                var firstSix = releases.Skip(5).ToList();

                var innerPanel = new SimplePageControl(
                    firstSix.Select(r => new ReleaseOverview(new Privobex.BuildMaster.DataModels.ReleaseModel(r, db)))
                );
                // Writes the HTML straight to the response output.
                innerPanel.WriteHtml(new Privobex.Web.SlimHtmlTextWriter(context.Response.Output));
            }
        }

        /// <summary>
        /// The base stylesheet is always included; the dark-mode sheet is added after it only when
        /// dark mode is on.
        /// </summary>
        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(new Privobex.Web.ClientResources.StylesheetResource("/pages/applications/applicationoverviewpage.cs.css"));
            if (this.IsDarkModeEnabled)
            {
                this.IncludeClientResource(new Privobex.Web.ClientResources.StylesheetResource("/pages/applications/applicationoverviewpage.cs.darkmode.css"));
            }
        }

        /// <summary>
        /// Draws one release in this order: a heading linked to its overview page, an issue
        /// progress bar, a stage timeline, database change scripts, two columns (deployables and
        /// variables on the left, release notes on the right), and finally the latest builds.
        /// </summary>
        private sealed class ReleaseOverview : Div
        {
            private readonly Privobex.BuildMaster.DataModels.ReleaseModel model;
            public ReleaseOverview(Privobex.BuildMaster.DataModels.ReleaseModel model)
            {
                this.model = model;
                this.IsIdRequired = false;
                this.Class = "release-overview";

                // Issue counts are computed once here and used for both the bar's band widths and
                // its link text.
                var issues = new IssueProgress(this.model);

                AhControls.Add(
                    this.Controls,
                    new H2(
                        new A(
                            new Div(
                                new Span(model.Release.Release_Name) { Class = "name" },
                                new Controls.PipelineHyperlink(
                                    model.PipelineLoadResults,
                                    model.Release.Application_Id
                                )
                            )
                        ) { Href = Pages.Releases.ReleaseOverviewPage.BuildUrl(model.Release.Application_Id, model.Release.Release_Id) }
                    )
                    {
                        Class = "heading"
                    },
                    new Div
                    {
                        Class = "issues-container",
                        Controls =
                        {
                            new MiniProgressBar(
                                new A(Pages.Issues.IssuesOverviewPage.BuildUrl(model.Release.Application_Id, model.Release.Release_Number), issues.Summary)
                            )
                            {
                                // The closed band is listed before the open one, and the bar is
                                // hidden unless the application configuration turns on issue
                                // display.
                                Bands =
                                {
                                    new MiniProgressBarBand(issues.ClosedPercent, "#499E8D"),
                                    new MiniProgressBarBand(issues.OpenPercent, "#EE9D66")
                                },
                                Visible = this.model.ApplicationModel.ApplicationConfiguration.DisplayIssues
                            }
                        }
                    },
                    new ReleaseStagesTimeline(model),
                    new DatabaseChangeScripts(model)
                );

                var leftContainer = new Privobex.Web.Controls.SimpleHtml.Div();
                var rightContainer = new Privobex.Web.Controls.SimpleHtml.Div();

                this.Controls.Add(new Privobex.Web.Controls.Layout.TwoColumnContainer(leftContainer, rightContainer));

                // The Deployables heading and list appear only when the application defines at
                // least one deployable.
                if (this.model.ApplicationModel.Deployables.Count > 0)
                {
                    AhControls.Add(
                        leftContainer.Controls,
                        new H3("Deployables"),
                        new Pages.Releases.ReleaseDeployablesList
                        {
                            ApplicationId = this.model.Release.Application_Id,
                            ReleaseNumber = this.model.Release.Release_Number
                        }
                    );
                }

                // Keeps one variable per name, ignoring case. Since every CombinedVariable has
                // precedence 0 and OrderBy is stable, the first variable in each group wins.
                var variables = model.Variables
                    .Select(v => new CombinedVariable(v))
                    .GroupBy(v => v.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.OrderBy(v => v.Precedence).FirstOrDefault())
                    .ToList();

                // The heading and list are always added; with no variables the list is empty and
                // the message below follows it.
                AhControls.Add(
                    leftContainer.Controls,
                    new H3("Variables"),
                    new Ul(variables.Select(v => new Li(new Span("$" + v.Name) { Class = "name" }, "=", v.Value))) { Class = "variables-list" }
                );
                if (variables.Count == 0)
                    leftContainer.Controls.Add(new P("No variables have been configured."));

                AhControls.Add(
                    rightContainer.Controls,
                    new H3("Release Notes"),
                    new ReleaseNotes(model)
                );

                AhControls.Add(
                    this.Controls,
                    new H3("Latest 5 Builds"),
                    new BuildHistory(model)
                );
            }

            /// <summary>
            /// Shows the count of the release's database change scripts.
            /// </summary>
            private sealed class DatabaseChangeScripts : Div
            {
                public DatabaseChangeScripts(ReleaseModel model)
                {
                    // Returning early leaves an empty Div without its class, so nothing visible is
                    // drawn when database display is turned off.
                    if (!model.ApplicationModel.ApplicationConfiguration.DisplayDatabases)
                        return;

                    this.IsIdRequired = false;
                    this.Class = "changes";

                    int databaseChangeScripts = model.DatabaseChangeScripts.Count;

                    AhControls.Add(
                        this.Controls,
                        new Element("hr"),
                        new Ul(new[]
                        {
                            Format("Database Change Script", databaseChangeScripts)
                        })
                    );
                }

                /// <summary>
                /// Pluralizes by adding "s" unless count is 1. Example: 0 gives "0 Database Change
                /// Scripts" with class "zero", 1 gives "1 Database Change Script", and 3 gives "3
                /// Database Change Scripts" with an empty class. When show is false, it returns a
                /// hidden Li.
                /// </summary>
                private static Li Format(string text, int count, bool show = true)
                {
                    if (!show) return new Li { Visible = false };
                    if (count != 1) return new Li($"{count} {text}s") { Class = count == 0 ? "zero" : string.Empty };
                    return new Li($"{count} {text}");
                }
            }

            /// <summary>
            /// Lists the release notes, each with its sequence number, author, optional build
            /// number and text, followed by when it was added and, if changed, when it was edited.
            /// </summary>
            private sealed class ReleaseNotes : Ul
            {
                public ReleaseNotes(ReleaseModel model)
                {
                    var rns = model.ReleaseNotes;

                    this.Class = "release-notes";

                    foreach (var n in rns)
                    {
                        // The edited suffix appears only when the modified date differs from the
                        // created date; a null note text is shown as empty.
                        this.Controls.Add(
                            new Li(
                                new Span("#" + n.ReleaseNote_Sequence) { Class = "number" },
                                new Div(new B(n.CreatedBy_User_Name, n.Build_Number != null ? " (Build " + n.Build_Number + ")" : string.Empty), ": ", n.Notes_Text ?? string.Empty),
                                new Div("Added " + WUtil.FormatFriendlyUserActionTime(n.CreatedBy_User_Name, n.CreatedOn_Date), n.ModifiedOn_Date != n.CreatedOn_Date ? " (edited " + WUtil.FormatFriendlyUserActionTime(n.ModifiedBy_User_Name, n.ModifiedOn_Date) + ")" : string.Empty) { Class = "by" }
                            )
                        );
                    }

                    // The empty message is added inside the list control itself.
                    if (rns.Count == 0)
                        this.Controls.Add(new P("No release notes have been added."));
                }
            }

            /// <summary>
            /// Flattens a release variable into a name, a display value and a precedence used for
            /// de-duplicating by name.
            /// </summary>
            private sealed class CombinedVariable
            {
                public CombinedVariable(Data.Tables.ReleaseVariables v)
                {
                    this.Name = v.Variable_Name;
                    // Sensitive values are replaced by a fixed mask instead of being decoded; a
                    // null value decodes as an empty string.
                    this.Value = v.Sensitive_Indicator ? "XXXXX" : PrivobexLib.UTF8Encoding.GetString(v.Variable_Value ?? new byte[0]);
                    this.Precedence = 0;
                }

                public string Name { get; }
                public string Value { get; }
                public int Precedence { get; }
            }

            /// <summary>
            /// Counts a release's issues as closed or open by their closed flag and derives the
            /// percentages and summary text.
            /// </summary>
            private sealed class IssueProgress
            {
                public IssueProgress(ReleaseModel release)
                {
                    foreach (var issue in release.Issues)
                    {
                        if (issue.Closed_Indicator)
                            this.Closed++;
                        else
                            this.Open++;
                    }
                }

                public int Total => this.Closed + this.Open;

                public int Closed { get; }
                public int Open { get; }

                /// <summary>
                /// Integer division truncates. Example: 1 closed of 3 gives 33 and 2 open gives 66,
                /// so the two bands can add up to less than 100. With no issues both are 0, which
                /// avoids dividing by zero.
                /// </summary>
                public int ClosedPercent => this.Total == 0 ? 0 : this.Closed * 100 / this.Total;
                public int OpenPercent => this.Total == 0 ? 0 : this.Open * 100 / this.Total;

                /// <summary>
                /// Example: 2 closed out of 5 gives "2/5 issues closed".
                /// </summary>
                public string Summary => this.Total == 0 ? "No issues" : string.Format("{0}/{1} issues closed", this.Closed, this.Total);
            }

            /// <summary>
            /// Shows a table of the model's latest builds, or a message when there are none. Each
            /// row has five cells: a build link, build status, latest stage, latest execution, and
            /// a deployments link.
            /// </summary>
            private sealed class BuildHistory : Div
            {
                public BuildHistory(ReleaseModel model)
                {
                    // Unlike the other nested controls, this one keeps its generated element id.
                    this.IsIdRequired = true;

                    var builds = model.LatestBuilds;

                    if (builds.Count > 0)
                    {
                        var table = new StyledTable();

                        foreach (var b in builds)
                        {
                            var row = new StyledTableRow();

                            row.AddCell(new A(Pages.Builds.BuildOverviewPage.BuildUrl(b), b.Release_Name + " #" + b.Build_Number));

                            row.AddCell(new InfoBlock(b.BuildStatus_Name) { Solid = false, BlockType = this.GetBlockTypeFromBuildStatus(b.BuildStatus_Name) });

                            // The cast to object lets the stage name string and the italic
                            // placeholder share one null-coalescing expression.
                            row.AddCell((object)b.Latest_PipelineStage_Name ?? new I("(none)"));

                            // The execution cell links to the latest execution and is colored by
                            // its conflated status; the ?? 0 only satisfies the nullable type,
                            // since the null case takes the else branch.
                            if (b.Latest_Execution_Id != null)
                                row.AddCell(new InfoBlock(new A(Pages.Executions.ExecutionDetailsPage.BuildUrl(b.Latest_Execution_Id ?? 0), WUtil.FormatUtcDateTime(b.Latest_Promotion_Date))) { Solid = false, BlockType = this.GetBlockTypeFromConflatedExecutionStatus(b) });
                            else
                                row.AddCell(new I("(none)"));

                            // The deployments link is built as a secured link that depends on the
                            // ViewExecutions permission for the build's application.
                            row.AddCell(
                                new Privobex.Web.Controls.Layout.ActionButtonContainer(
                                    new A(Pages.Applications.Executions.ExecutionHistoryPage.BuildUrl(b.Application_Id.Value, b.Release_Number, b.Build_Number), "view deployments")
                                        .ToSecuredLink(BuildMasterSecuredTask.ViewExecutions, b.Application_Id)
                                )
                            );

                            table.Rows.Add(row);
                        }

                        this.Controls.Add(table);
                    }
                    else
                    {
                        this.Controls.Add(new P("There are no builds to display."));
                    }
                }

                /// <summary>
                /// Run-state codes are checked before status codes, so a build whose run-state is
                /// null, "P" or "X" never reaches the status mapping; any status other than "S",
                /// "W" or "E" maps to Unknown.
                /// </summary>
                private InfoBlockType GetBlockTypeFromConflatedExecutionStatus(Data.Tables.Builds_Extended build)
                {
                    if (build.Latest_Execution_RunState_Code == null)
                        return InfoBlockType.Inactive;
                    else if (build.Latest_Execution_RunState_Code == "P")
                        return InfoBlockType.Inactive;
                    else if (build.Latest_Execution_RunState_Code == "X")
                        return InfoBlockType.Working;
                    else if (build.Latest_Execution_Status_Code == "S")
                        return InfoBlockType.Success;
                    else if (build.Latest_Execution_Status_Code == "W")
                        return InfoBlockType.Warning;
                    else if (build.Latest_Execution_Status_Code == "E")
                        return InfoBlockType.Error;
                    else
                        return InfoBlockType.Unknown;
                }

                /// <summary>
                /// Maps the build status names "Active", "Deployed" and "Rejected" to block styles;
                /// any other name, including null, gives Unknown.
                /// </summary>
                private InfoBlockType GetBlockTypeFromBuildStatus(string status)
                {
                    if (status == "Active")
                        return InfoBlockType.Inactive;
                    else if (status == "Deployed")
                        return InfoBlockType.Success;
                    else if (status == "Rejected")
                        return InfoBlockType.Error;
                    else
                        return InfoBlockType.Unknown;
                }
            }
        }
    }
}
