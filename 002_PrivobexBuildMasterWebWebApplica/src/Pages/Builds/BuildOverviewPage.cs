/*
 * Renders the overview page for a single build, chosen by the BuildId query-string argument. The
 * page builds one BuildModel per request on first use, preloading uncommitted data when the
 * request is a partial render. CreateChildControls fills a fixed set of Div targets: pipeline
 * timeline, pre-deployment checks, approvals, variables, artifacts, notes, reports, tests and
 * deployments. It registers all of them as one partial render set so they can be refreshed
 * together, then arranges them in columns under a navigation banner. Nested controls draw the
 * pipeline timeline, the editable variable table and the package and container lists, whose AJAX
 * methods check privileges against the owning application before changing the database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Variables;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Handlers;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.CoreLayout;
using Privobex.BuildMaster.Web.WebApplication.Controls.Layout;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Applications;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Builds.Promotions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Executions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds.Promotions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds.Variables;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases;
using Privobex.BuildMaster.Web.WebApplication.SimpleHandlers;
using Privobex.Data;
using Privobex.Extensibility.Operations;
using Privobex.Extensibility.PromotionRequirements;
using Privobex.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Builds
{
    /// <summary>
    /// The page is reached through its canonical build URL and requires the manage-build task. It
    /// also exposes the build's application id through the shim and handler interfaces it
    /// implements.
    /// </summary>
    [CanonicalUrl("/builds/build")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Builds_ManageBuild)]
    [ApplicationNavigationCategory(PrimaryApplicationNavigationCategory.Builds)]
    internal sealed class BuildOverviewPage : BuildMasterSimplePage, ISecuredByApplicationShim, IApplicationHandler
    {
        /// <summary>
        /// The lambda reads BuildId only on first access, so the value bound from the query string
        /// after construction is used. Every later access in the same request reuses the one model
        /// instance.
        /// </summary>
        private readonly Lazy<BuildModel> getBuildModel;

        // partial render targets
        private readonly Div divReleaseAndBuildTabs = new Div();
        /// <summary>
        /// Each of these Divs is filled by exactly one Create method and is also listed in the
        /// PartialRenderSetRegistration. Adding or removing a section means changing both places.
        /// </summary>
        private readonly Div divPipelineProgress = new Div();
        private readonly Div divPreDeploymentChecks = new Div();
        private readonly Div divBuildApprovals = new Div();
        private readonly Div divBuildVariables = new Div();
        private readonly Div divArtifacts = new Div();
        private readonly Div divNotes = new Div();
        private readonly Div divBuildReports = new Div();
        private readonly Div divUnitTests = new Div();
        private readonly Div divExecutions = new Div();

        /// <summary>
        /// Only wires up the deferred model. No data is loaded until Model, Build or the shim's
        /// ApplicationId is first read.
        /// </summary>
        public BuildOverviewPage()
        {
            this.getBuildModel = new Lazy<BuildModel>(
                () =>
                {
                    // A partial render uses the PreloadWithUncommittedData factory, while a full
                    // page load uses the plain constructor; both take the current BuildId.
                    return this.IsPartialRender() ? BuildModel.PreloadWithUncommittedData(this.BuildId) : new BuildModel(this.BuildId);
                }
            );
        }

        /// <summary>
        /// Bound from the query string. BuildUrl emits the same argument name, "BuildId", so links
        /// produced by this class round-trip to this property.
        /// </summary>
        [QueryStringArgument]
        public int BuildId { get; set; }

        /// <summary>
        /// Shorthand used throughout the page; reading it forces the lazy model to load.
        /// </summary>
        private BuildModel Model => this.getBuildModel.Value;
        /// <summary>
        /// The slim build row carries the status name, release, application and creator fields used
        /// by most sections.
        /// </summary>
        private Builds_Slim Build => this.Model.Build;

        /// <summary>
        /// Reading this property loads the model, so security checks based on the application id
        /// trigger the build query.
        /// </summary>
        int? ISecuredByApplicationShim.ApplicationId => this.getBuildModel.Value.Build.Application_Id;

        ApplicationId IApplicationHandler.ApplicationId { get; set; }

        /// <summary>
        /// Convenience overload that wraps the build's application id and name into an
        /// ApplicationId before delegating to the id-based overload.
        /// </summary>
        public static string BuildUrl(IBuildData buildData)
        {
            var appId = new ApplicationId(buildData.Application_Id, buildData.Application_Name);
            return BuildUrl(appId, buildData.Build_Id);
        }
        public static string BuildUrl(ApplicationId applicationId, int buildId)
        {
            // The result is "/applications/{id}" followed by the page's own argument URL for
            // BuildId. For application 5 and build 42, the path starts with "/applications/5" and
            // carries BuildId 42.
            return $"/applications/{applicationId.Id}{HttpArgumentProvider.BuildUrl<BuildOverviewPage>(Arg("BuildId", buildId))}";
        }
        /// <summary>
        /// Builds the whole page. All section Divs are filled before they are registered and
        /// placed, so the registration and layout see their final contents.
        /// </summary>
        protected override void CreateChildControls()
        {
            var model = this.getBuildModel.Value;
            var build = model.Build;
            // Application_Id.Value throws if the build has no application id, so this page
            // requires every build to belong to an application.
            var app = ApplicationCache.GetApplication(build.Application_Id.Value);
            // TryCreate may yield null; the markdown text below is read with a null-conditional,
            // so a missing configuration just renders no intro text.
            var appConfig = ApplicationConfiguration.TryCreate(app);

            // The title is set before AddNavigationBanner runs, because the banner is constructed
            // with this.Title.
            this.Title = build.Application_Name + " " + build.Release_Name + " Build " + build.Build_Number;

            // set up modal link actions
            var buildRejectModalLink = new OpenModalButtonLink
            {
                InnerText = "Reject Build " + build.Build_Number,
                Href = RejectBuildPage.BuildUrl(this.BuildId),
                Class = "button solid orange"
            };
            // Purge and change-status links open as modals. They share the second action row,
            // which is shown only for builds that are not Active.
            var buildPurgeModalLink = new OpenModalButtonLink
            {
                InnerText = "Purge Build " + build.Build_Number,
                Href = PurgeBuildPage.BuildUrl(this.BuildId),
                Class = "button solid red"
            };
            // Opens the status editor in a modal, using the same page URL that the timeline's
            // "Rejected" and "deployed" links use.
            var buildChangeStatusModalLink = new OpenModalButtonLink
            {
                InnerText = "Change Build Status",
                Href = EditBuildStatusPage.BuildUrl(this.BuildId),
                Class = "button solid grey"
            };

            // The tabs control receives the already loaded model, so it shares the same data
            // snapshot as the rest of the page.
            this.divReleaseAndBuildTabs.Controls.Add(new ReleaseAndBuildTabs(this.Model));

            // create the sections used for partial render
            this.CreatePipelineProgress();
            // Several of these methods return early and leave their Div empty, for example on a
            // non-active build or an invalid pipeline. The empty Div stays in the layout and in
            // the partial render set.
            this.CreatePreDeploymentChecks();
            this.CreateBuildApprovals();
            this.CreateBuildVariables();
            this.CreateArtifacts();
            this.CreateNotes();
            this.CreateReports();
            this.CreateUnitTests();
            this.CreateExecutions();

            // Registers every section Div together so a partial render refreshes them as one set.
            // The Divs must already be populated and must match the instances placed in
            // MainContent.
            this.HeadContent.Add(
                new PartialRenderSetRegistration(
                    divReleaseAndBuildTabs, 
                    divPipelineProgress, 
                    divPreDeploymentChecks, 
                    divBuildApprovals, 
                    divBuildVariables, 
                    divArtifacts, 
                    divNotes, 
                    divBuildReports, 
                    divUnitTests, 
                    divExecutions
                )
            );

            // Added before the content container, so the banner renders above the page body.
            this.AddNavigationBanner();

            // Layout: intro text, tabs, pipeline progress, then two two-column rows (checks beside
            // approvals and variables; notes and deployments beside artifacts, tests and reports),
            // then the action rows.
            this.MainContent.Add(
                new ContentContainer(
                    new Div(
                        new LiteralHtml(MarkdownTextInput.ConvertToHtml(appConfig?.BuildPagesText))
                    ),
                    this.divReleaseAndBuildTabs,
                    this.divPipelineProgress,
                    new TwoColumnContainer(
                        new Div(this.divPreDeploymentChecks),
                        new Div(
                            this.divBuildApprovals,
                            this.divBuildVariables
                        )
                    ),
                    new TwoColumnContainer(
                        new Div(
                            this.divNotes,
                            this.divExecutions
                        ),
                        new Div(
                            this.divArtifacts,
                            this.divUnitTests,
                            this.divBuildReports
                        )
                    ),
                    new ActionButtonContainer(
                        new OpenModalButtonLink(EditBuildPage.BuildUrl(build.Build_Id), "Edit Build"),
                        buildRejectModalLink
                    )
                    {
                        // The edit/reject row needs an Active build plus the modify-packages task
                        // scoped to this application. The status/purge row below needs a
                        // non-Active build and the manage-builds task checked without an
                        // application id. Because the status tests are opposites, at most one row
                        // is visible.
                        Visible = 
                            build.BuildStatus_Name == "Active"
                            && WebUserContext.CanPerformTask(
                                BuildMasterSecuredTask.Builds_ModifyBuildPackages,
                                applicationId: build.Application_Id
                            )
                    },
                    new ActionButtonContainer(
                        buildChangeStatusModalLink,
                        buildPurgeModalLink
                    )
                    {
                        Visible = build.BuildStatus_Name != "Active" && WebUserContext.CanPerformTask(BuildMasterSecuredTask.Application_ManageBuilds)
                    }
                )
            );
        }

        /// <summary>
        /// Adds the breadcrumb banner. The parent link points to the build's release when it has
        /// one and to the application's build list otherwise.
        /// </summary>
        private void AddNavigationBanner()
        {
            var appId = this.Build.Application_Id.Value;

            var banner = new ApplicationNavigationBanner(appId, this.Title);

            // For a build with a release the parent link reads "Release " plus the release name; a
            // build without a release falls back to the "Builds" list.
            if (Build.Release_Id.HasValue)
            {
                banner.Add("Release " + this.Build.Release_Name, ReleaseOverviewPage.BuildUrl(Build.Application_Id, this.Build.Release_Id.Value));
            }
            else
            {
                banner.Add("Builds", ListBuildsPage.BuildUrl(Build.Application_Id));
            }

            this.MainContent.Add(banner);
        }

        /// <summary>
        /// A horizontal timeline representing the progress of this build through the pipeline.
        /// </summary>
        private void CreatePipelineProgress()
        {
            // For active builds the heading includes a link to the pipeline. For any other status
            // it is a plain "Pipeline Stages" heading, but the timeline is still drawn.
            TitledContainerHeading heading;
            if (this.Build.BuildStatus_Name == "Active")
            {
                // An active build whose pipeline failed to load gets only an error box. The method
                // returns before the CSS class is set and the timeline is added, since the
                // timeline needs a loaded pipeline.
                if (!this.Model.PipelineLoadResults.Valid)
                {
                    this.divPipelineProgress.Controls.Add(
                            InfoBox.Error(
                                "There was an error loading the " + this.Model.PipelineLoadResults.Name + " Pipeline: " + this.Model.PipelineLoadResults.Error
                            )
                        );
                    return;
                }

                heading = new TitledContainerHeading(
                    "Pipeline Progress",
                    new A(PipelineOverviewPage.BuildUrl(this.Model.PipelineLoadResults.PipelineId, this.Build.Application_Id), "view pipeline")
                );
            }
            else
            {
                heading = new TitledContainerHeading("Pipeline Stages");
            }

            // The class is applied only when the timeline is actually rendered.
            this.divPipelineProgress.Class = "pipeline-progress";
            this.divPipelineProgress.Controls.Add(new TitledContainer(heading, new BuildPromotionStatusTimeline2(this.Model)));
        }

        /// <summary>
        /// Gets information about the requirements to deploy a build to the next stage, such as whether it is in a deployment window, 
        /// whether manual checks are complete and whether automated checks are satisfied.
        /// </summary>
        private void CreatePreDeploymentChecks()
        {
            // Checks apply only to an active build with a loaded pipeline; otherwise the section
            // stays empty.
            if (this.Build.BuildStatus_Name != "Active" || !this.Model.PipelineLoadResults.Valid)
                return;

            // The final entry of BuildPromotions is taken as the stage the build last reached. The
            // stage after it is the one the checks describe.
            var lastPromotion = this.Model.BuildPromotions.LastOrDefault();
            var lastStage = lastPromotion == null ? null : this.Model.Pipeline.TryGetStage(lastPromotion.PipelineStage_Name);
            // Example: for stages Integration, Testing and Production, a build with no promotions
            // checks Integration, and a build last promoted to Testing checks Production. When no
            // next stage is found, nothing is rendered.
            var nextStage = lastPromotion == null ? this.Model.Pipeline.Stages.FirstOrDefault() : this.Model.Pipeline.TryGetNextStage(lastPromotion.PipelineStage_Name);
            if (nextStage == null)
                return;

            // Rows are appended in a fixed order: deployment window, manual approvals, then
            // automated checks.
            var tblChecks = new StyledTable();

            // Local helper that appends one non-solid InfoBlock row of the given type with the
            // given text.
            void add(InfoBlockType type, string text, string details)
            {
                tblChecks.Rows.Add(
                    new StyledTableRow(
                        new InfoBlock(text) { BlockType = type, Solid = false }
                    )
                );
            }

            // A gate with at least one deployment window reports whether the current time falls
            // inside one; a gate with none gets a neutral information row.
            if (nextStage.Gate.DeploymentWindows.Any())
            {
                var deploymentWindowInfo = this.Model.GetDeploymentWindowStatus(nextStage);
                var notText = deploymentWindowInfo.IsEligible ? " " : " not ";
                // DateTime.Now is the server's local time. The window descriptions are joined with
                // commas, for example "... is not within the deployment window: A, B".
                var details = "The current time (" + DateTime.Now.ToShortTimeString() + ") is" + notText + "within the deployment window: " + string.Join(", ", deploymentWindowInfo.Windows.Select(w => w.GetDescription()));

                if (deploymentWindowInfo.IsEligible)
                    add(InfoBlockType.Success, "In deployment window", details);
                else
                    add(InfoBlockType.Warning, "Not in deployment window", details);
            }
            else
            {
                add(InfoBlockType.Information, "No deployment window restrictions", "");
            }

            // Success only when received equals required exactly; for example, 1/2 shows a warning
            // and 2/2 shows success.
            if (nextStage.Gate.HasManualApprovals)
            {
                var approvalStatus = this.Model.GetApprovalStatus(nextStage);
                int approvalsReceived = approvalStatus.ManualApprovalsReceivedCount;
                int approvalsRequired = approvalStatus.ManualApprovalsRequiredCount;
                add(approvalsReceived == approvalsRequired ? InfoBlockType.Success : InfoBlockType.Warning, $"{approvalsReceived}/{approvalsRequired} manual approvals received", "");
            }
            else
            {
                add(InfoBlockType.Information, "No manual approvals are configured", "");
            }

            // Each automated check becomes its own row: Passed maps to Success, Unknown to
            // Warning, and any other state to Information.
            if (nextStage.Gate.AutomatedChecks.HasAutomatedChecks)
            {
                // The approval status is fetched again here rather than reused from the
                // manual-approval branch, so this branch does not depend on that one having run.
                var approvalStatus = this.Model.GetApprovalStatus(nextStage);
                foreach (var check in approvalStatus.AutomatedChecks)
                {
                    var blockType =
                        check.State == PromotionRequirementState.Passed ? InfoBlockType.Success :
                        check.State == PromotionRequirementState.Unknown ? InfoBlockType.Warning :
                        InfoBlockType.Information;
                    tblChecks.Rows.Add(
                        new StyledTableRow(
                            new InfoBlock(check.Description) { BlockType = blockType, Solid = false }
                        )
                    );
                }
            }
            else
            {
                add(InfoBlockType.Information, "No issue status, test status, or variable requirements", "");
            }

            // The two notes follow the previous stage's AutoPromote flag. When there is no
            // previous stage (no promotions yet), lastStage is null and both notes are hidden,
            // because "?? false" gives false and "null == false" is also false.
            this.divPreDeploymentChecks.Controls.Add(
                new TitledContainer(
                    "Pre-deployment Checks for " + nextStage.Name,
                    new Div("When all pre-deployment checks have been met, this build will ", new I("automatically deploy"), " to ", nextStage.Name, ".")
                    {
                        Visible = lastStage?.AutoPromote ?? false
                    },
                    new Div("When all pre-deployment checks have been met, this build can be ", new I("manually deployed"), " to ", nextStage.Name, ".")
                    {
                        Visible = lastStage?.AutoPromote == false
                    },
                    tblChecks
                )
            );
        }

        /// <summary>
        /// Embeds the manual build approval form.
        /// </summary>
        private void CreateBuildApprovals()
        {
            // Uses the same guards and next-stage rule as CreatePreDeploymentChecks, so the
            // approvals section and the checks section appear together and describe the same
            // stage.
            if (this.Build.BuildStatus_Name != "Active" || !this.Model.PipelineLoadResults.Valid)
                return;

            var lastPromotion = this.Model.BuildPromotions.LastOrDefault();
            var nextStage = lastPromotion == null ? this.Model.Pipeline.Stages.FirstOrDefault() : this.Model.Pipeline.TryGetNextStage(lastPromotion.PipelineStage_Name);
            if (nextStage == null)
                return;

            this.divBuildApprovals.Controls.Add(
                new TitledContainer("Manual Approvals for " + nextStage.Name, new ManualApprovalChecklist(this.Model, nextStage))
            );
        }
        
        /// <summary>
        /// Partial render set for build variables.
        /// </summary>
        private void CreateBuildVariables()
        {
            // The variables control builds its own table, edit links and delete buttons from the
            // model.
            this.divBuildVariables.Controls.Add(new BuildVariables2(this.Model));
        }

        /// <summary>
        /// Partial render set for build artifacts.
        /// </summary>
        private void CreateArtifacts()
        {
            // The helper returns either a titled "no artifacts" container or a Div. Package and
            // container lists are appended to whichever element comes back.
            var div = CreateBuildArtifacts(this.Model);
            // Packages are listed before containers, both after the artifact groups.
            div.Controls.Add(new BuildPackageList(this.Model), new BuildContainerList(this.Model));
            this.divArtifacts.Controls.Add(div);
        }

        /// <summary>
        /// Embeds the release notes form.
        /// </summary>
        private void CreateNotes()
        {
            // The release notes control receives the same model as the other sections.
            this.divNotes.Controls.Add(new ReleaseNotes(this.Model));
        }

        /// <summary>
        /// Adds one titled container per build output. The section stays empty when the build has
        /// no outputs.
        /// </summary>
        private void CreateReports()
        {
            var build = this.Model.Build;

            foreach (var output in DB.BuildOutputs_GetOutputs(this.BuildId))
            {
                // GetValueOrDefault passes 0 when the build has no application id. The same value
                // is used for the report URL, the preview URL and the preview check.
                var url = BuildReportHandler.MakeUrl(build.Application_Id.GetValueOrDefault(), output.Execution_Id, output.Output_Sequence);

                var iframe = new Element("iframe");
                // Outputs with type code Z embed the preview URL in the iframe, while the heading
                // link always points to the full report URL.
                if (output.OutputType_Code == "Z")
                    iframe.Attributes["src"] = BuildReportHandler.MakePreviewUrl(build.Application_Id.GetValueOrDefault(), output.Execution_Id, output.Output_Sequence);
                else
                    iframe.Attributes["src"] = url;
                iframe.Attributes["style"] = "border: none;";
                iframe.Attributes["width"] = "100%";
                // With a preview, the iframe is shown 150 pixels tall; without one, the iframe is
                // hidden and the italic "no preview" paragraph is shown instead.
                bool hasPreview = BuildReportHandler.HasPreview(build.Application_Id.GetValueOrDefault(), output.Execution_Id, output.Output_Sequence);
                if (hasPreview)
                    iframe.Attributes["height"] = "150";
                else
                    iframe.Visible = false;

                // The link text matches the frame's content: "view full report" beside a preview,
                // "pop out report" beside a full report.
                var reportLink = new PopupHyperlink { InnerText = output.OutputType_Code == "Z" ? "view full report" : "pop out report", Href = url };

                this.divBuildReports.Controls.Add(
                    new TitledContainer(
                        new TitledContainerHeading(
                            output.Output_Name,
                            reportLink
                        ),
                        iframe,
                        new P(new I("This report does not have a preview available. Use the \"view full report\" link for more details.")) { Visible = !hasPreview }
                    )
                );
            }
        }

        /// <summary>
        /// Lists one row per test group, linking to the group's results page with a pass count.
        /// </summary>
        private void CreateUnitTests()
        {
            var testResults = DB.BuildTestResults_GetTestGroupResultsForBuild(this.BuildId);

            // With no test results the section Div stays empty, so no "Build Tests" container
            // appears.
            if (!testResults.Any())
                return;

            var tblTestResults = new StyledTable();
            foreach (var testResult in testResults)
            {
                tblTestResults.Rows.Add(
                    new StyledTableRow(
                        new StyledTableCell(
                            new InfoBlock(
                                new SecuredLink()
                                {
                                    NavigateUrl = TestResultsPage.BuildUrl(testResult.Execution_Id, testResult.Group_Name),
                                    Text = testResult.Group_Name
                                }
                            )
                            {
                                // A group counts as a success only when every test passed; for
                                // example, 9 of 10 passed shows an error block.
                                BlockType = testResult.Total_Tests == testResult.Passed_Tests ? InfoBlockType.Success : InfoBlockType.Error,
                                Solid = false
                            },
                            new LiteralHtml($" ({testResult.Passed_Tests} of {testResult.Total_Tests} tests passed)")
                        )
                    )
                );
            }

            divUnitTests.Controls.Add(
                new TitledContainer(
                    "Build Tests",
                    tblTestResults
                )
            );
        }


        /// <summary>
        /// Builds the "Deployments" list from stage executions and target executions.
        /// </summary>
        private void CreateExecutions()
        {
            var model = this.Model;
            var stageExecutions = model.StageExecutions;
            var targetExecutions = model.TargetExecutions;
            var appId = model.Build.Application_Id;
            // A common row shape lets both execution kinds be sorted and rendered the same way;
            // EnvironmentId feeds the per-environment security check on each link.
            var rows = new List<(int Id, DateTime Started, string RunState, string ExecStatus, int? EnvironmentId, string PipelineStageName)>();
            // Three cases: only target executions exist, so each becomes a row; stage executions
            // exist, so there is one row per stage execution; neither exists, so a "no
            // deployments" message is shown and the method returns.
            if (stageExecutions.Count == 0 && targetExecutions.Count > 0)
            {
                rows.AddRange(targetExecutions.Select(te => (te.Execution_Id, te.ExecutionStart_Date, te.ExecutionRunState_Code, te.ExecutionStatus_Code, te.Environment_Id, te.PipelineStage_Name)));
            }
            else if (stageExecutions.Count > 0)
            {
                foreach (var se in stageExecutions)
                {
                    // When exactly one target execution belongs to the stage execution, its
                    // details are shown, including its environment. With zero or several, the
                    // stage execution itself is shown with no environment id.
                    var tes = targetExecutions.Where(te => (te.PipelineStageDeploymentExecution_Id == se.Execution_Id)).ToList();
                    if (tes.Count == 1)
                        rows.Add((tes[0].Execution_Id, tes[0].ExecutionStart_Date, tes[0].ExecutionRunState_Code, tes[0].ExecutionStatus_Code, tes[0].Environment_Id, tes[0].PipelineStage_Name));
                    else
                        rows.Add((se.Execution_Id, se.ExecutionStart_Date, se.ExecutionRunState_Code, se.ExecutionStatus_Code, null, se.PipelineStage_Name));
                }
            }
            else
            {
                // Target executions alone (without stage executions) take the first branch, so
                // this message appears only when both lists are empty.
                this.divExecutions.Controls.Add(new TitledContainer("Deployments", "There are no deployments associated with this build."));
                return;
            }

            // Rows are ordered newest first by start date. Each shows the formatted start time as
            // a link, then "to" and the stage name.
            var tbl = new StyledTable(
                rows.OrderByDescending(e => e.Started)
                .Select(x => new StyledTableRow(
                    new StyledTableCell(
                        new InfoBlock(
                            new A(ExecutionDetailsPage.BuildUrl(x.Id), WUtil.FormatUtcDateTime(x.Started)).ToSecuredLink(BuildMasterSecuredTask.Executions_ShowBasicDetails, appId: appId, environmentId: x.EnvironmentId)
                        )
                        {
                            // The block colour comes from GetInfoBlock, using the run state first
                            // and the status second.
                            BlockType = GetInfoBlock(x.RunState, x.ExecStatus),
                            Solid = false
                        },
                        "to ",
                        x.PipelineStageName
                    )
                ))
            );
            
            this.divExecutions.Controls.Add(new TitledContainer("Deployments",tbl));
        }

        /// <summary>
        /// Returns a control to display build artifacts.
        /// </summary>
        private static Element CreateBuildArtifacts(BuildModel model)
        {
            var build = model.Build;
            var artifacts = model.BuildArtifacts;

            // A null deployable name is grouped under the empty string. Ordering by key puts that
            // group first, with an empty H3 heading; artifacts within each group are sorted by
            // name.
            var artifactGroups = from a in artifacts
                                 group a by (a.Deployable_Name ?? "") into g
                                 orderby g.Key
                                 select new
                                 {
                                     DeployableName = g.Key,
                                     Artifacts = g.OrderBy(a => a.Artifact_Name)
                                 };

            var title = "Build Artifacts";
            var add = new ModalHyperLink(SelectArtifactPage.BuildUrl(build.Build_Id), "add");
            // The "add" link shows only for Active builds when the user has the modify-packages
            // task for this application.
            add.Visible = build.BuildStatus_Name == "Active" && UserContext.Current.CanPerformTask(BuildMasterSecuredTask.Builds_ModifyBuildPackages, applicationId: build.Application_Id);
            var label = new TitledContainerHeading(title, add);

            // The empty message is used only when there are no artifacts, no packages and no
            // containers. If packages or containers exist, an empty artifact list is still
            // rendered.
            if (!artifacts.Any() && !model.Packages.Any() && !model.Containers.Any())
                return new TitledContainer(label, new P("There are no artifacts associated with this build."));

            var list = new Ul();

            foreach (var group in artifactGroups)
            {
                list.Controls.Add(
                    new Li(
                        new H3(group.DeployableName),
                        BuildArtifactTable(group.Artifacts)
                    )
                );
            }

            // Wrapped in an outer Div so the lists the caller appends sit after the titled
            // container.
            return new Div(
                new TitledContainer(
                    label,
                    new Div(list) { Class = "artifact-container" }
                )
            );
        }
        /// <summary>
        /// One row per artifact: a diamond marker, a modal link to its details, and a download
        /// link.
        /// </summary>
        private static StyledTable BuildArtifactTable(IEnumerable<BuildArtifacts_Extended> artifacts)
        {
            var tblArtifacts = new StyledTable();
            foreach (var artifact in artifacts)
            {
                // The download URL is built from the application id, release number, build number
                // and artifact name taken from the artifact row.
                var downloadUrl = ArtifactDownloadHandler.BuildUrl(
                        artifact.Application_Id,
                        artifact.Release_Number,
                        artifact.Build_Number,
                        artifact.Artifact_Name
                    );

                tblArtifacts.Rows.Add(
                    new StyledTableRow(
                        new Div() {Class = "diamond"},
                        new ModalHyperLink(ArtifactDetailsPage.BuildUrl(artifact.Build_Id, artifact.Artifact_Name), artifact.Artifact_Name),
                        new ActionButtonContainer(
                            new A(downloadUrl, "download")
                        )
                    )
                );
            }

            return tblArtifacts;
        }

        /// <summary>
        /// Maps execution codes to block styles. The run state takes priority: X gives Executing
        /// and P gives Pending whatever the status. Otherwise status W, S and E give Warning,
        /// Success and Error, and anything else gives Default. For example, state X with status E
        /// shows Executing.
        /// </summary>
        private static InfoBlockType GetInfoBlock(string state, string status)
        {
            if (state == "X")
                return InfoBlockType.Executing;
            else if (state == "P")
                return InfoBlockType.Pending;

            if (status == "W")
                return InfoBlockType.Warning;
            else if (status == "S")
                return InfoBlockType.Success;
            else if (status == "E")
                return InfoBlockType.Error;
            else
                return InfoBlockType.Default;
        }

        /// <summary>
        /// Pulls in the page's side-by-side stylesheet and script.
        /// </summary>
        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(
                new StylesheetResource("/pages/builds/buildoverviewpage.cs.css")
            );
            this.IncludeClientResource(
                new JavascriptResource("/pages/builds/buildoverviewpage.cs.js")
            );
        }

        /// <summary>
        /// Horizontal timeline of the build's progress. Active builds get one item per pipeline
        /// stage with actions; all other builds get the creation item followed by their recorded
        /// promotions.
        /// </summary>
        private sealed class BuildPromotionStatusTimeline2 : Timeline4
        {
            private readonly BuildModel model;

            /// <summary>
            /// The model is assigned first because the build property used in the status check
            /// reads through it.
            /// </summary>
            public BuildPromotionStatusTimeline2(BuildModel model)
            {
                this.model = model;
                if (this.build.BuildStatus_Name != "Active")
                {
                    this.AddItemsForNonActiveBuilds();
                    return;
                }

                this.AddItemsForActiveBuild();
            }

            /// <summary>
            /// These properties read from the model on each access; they are used after the
            /// constructor has set the model.
            /// </summary>
            private Pipeline pipeline => this.model.Pipeline;
            private Builds_Slim build => this.model.Build;
            private IReadOnlyList<BuildPromotions_Extended> promotions => this.model.BuildPromotions;
            private IReadOnlyList<BuildPromotionsScheduled_Extended> scheduledPromotions => this.model.ScheduledBuildPromotions;

            /// <summary>
            /// Draws the history only: the created item, then one item per promotion in list order,
            /// giving completed promotions a check separator.
            /// </summary>
            private void AddItemsForNonActiveBuilds()
            {
                var item = this.CreateBuildCreatedItem();
                this.Add(item);

                for (int i = 0; i < this.promotions.Count; i++)
                {
                    var promotionItem = this.CreateItemForPromotion(this.promotions[i]);
                    if (this.promotions[i].PromotionStatus_Name == "Completed")
                        promotionItem.SeparatorImageSrc = "/Resources/Images/pipelines/check.svg";

                    item = promotionItem;
                    this.Add(item);
                }

                // For a rejected build, the separator of the last item added becomes the red icon.
                // With no promotions that is the created item. A Rejected item with date, user and
                // a status-edit link follows.
                if (this.build.BuildStatus_Name == "Rejected")
                {
                    item.SeparatorImageSrc = "/Resources/Images/pipelines/red-no-entry.svg";

                    // The short date is shown and the full date goes in the tooltip.
                    var rejectedDate = new Li(WUtil.FormatUtcDateTime(this.build.Rejected_Date, DateTimeFormat.Short));
                    rejectedDate.Attributes["title"] = WUtil.FormatUtcDateTime(this.build.Rejected_Date);
                    var rejectedBy = new Li("by " + this.build.RejectedBy_User_Name);
                    rejectedBy.Attributes["title"] = this.build.RejectedBy_User_Name;
                    // Rejection notes, when present, are appended to the date's tooltip after a
                    // colon.
                    if (!string.IsNullOrEmpty(this.build.Rejection_Notes))
                        rejectedDate.Attributes["title"] = rejectedDate.Attributes["title"] + ": " + this.build.Rejection_Notes;

                    var rejectedLink = new ModalHyperLink(EditBuildStatusPage.BuildUrl(this.build.Build_Id), "Rejected")
                        .ToSecuredLink(BuildMasterSecuredTask.Builds_ModifyBuildStatus, this.build.Application_Id);

                    this.Add(new Timeline4Item(rejectedLink, rejectedDate, rejectedBy) { Status = StatusType.Failed });
                }

                // Deployed builds end with a secured "deployed" link that opens the status editor.
                if (this.build.BuildStatus_Name == "Deployed")
                {
                    var deployedLink = new ModalHyperLink(EditBuildStatusPage.BuildUrl(this.build.Build_Id), "deployed")
                        .ToSecuredLink(BuildMasterSecuredTask.Builds_ModifyBuildStatus, this.build.Application_Id);

                    this.Add(new Timeline4Item(deployedLink));
                }
            }

            /// <summary>
            /// Draws every pipeline stage in order, working out for each stage whether it can be
            /// deployed now and what icon follows it.
            /// </summary>
            private void AddItemsForActiveBuild()
            {
                // The first pass pairs each stage with its neighbours and looks up promotions and
                // scheduled promotions by case-insensitive stage name. If several promotions share
                // a stage name, the first match is used.
                var stages = this.pipeline.Stages.Select(
                    (stage, i) =>
                    {
                        var nextStage = i + 1 < this.pipeline.Stages.Count ? this.pipeline.Stages[i + 1] : null;
                        var prevStage = i > 0 ? this.pipeline.Stages[i - 1] : null;
                        return new
                        {
                            stage,
                            nextStage,
                            prevStage,
                            promotion = this.promotions.FirstOrDefault(p => string.Equals(p.PipelineStage_Name, stage.Name, StringComparison.OrdinalIgnoreCase)),
                            nextPromotion = nextStage == null ? null : this.promotions.FirstOrDefault(p => string.Equals(p.PipelineStage_Name, nextStage.Name, StringComparison.OrdinalIgnoreCase)),
                            prevPromotion = prevStage == null ? null : this.promotions.FirstOrDefault(p => string.Equals(p.PipelineStage_Name, prevStage.Name, StringComparison.OrdinalIgnoreCase)),
                            scheduled = this.scheduledPromotions.FirstOrDefault(p => string.Equals(p.PipelineStage_Name, stage.Name, StringComparison.OrdinalIgnoreCase)),
                            nextScheduled = nextStage == null ? null : this.scheduledPromotions.FirstOrDefault(p => string.Equals(p.PipelineStage_Name, nextStage.Name, StringComparison.OrdinalIgnoreCase))
                        };
                    }
                ).ToList();

                // The second pass adds the promote flags and the refusal reasons returned by
                // model.CanPromote, keeping all the first-pass fields.
                var stageInfos = stages.Select(
                    (sp, i) =>
                    {
                        string cannotPromoteReason = null;
                        string cannotPromoteNextReason = null;

                        // A stage can be deployed only if it has no promotion yet, it is first or the
                        // previous stage completed (when the pipeline enforces sequence), and the
                        // model allows it. Short-circuiting leaves cannotPromoteReason null when
                        // an earlier condition fails.
                        bool canPromote = sp.promotion == null
                            && (!this.pipeline.EnforceStageSequence || i == 0 || sp.prevPromotion?.PromotionStatus_Name == "Completed")
                            && this.model.CanPromote(sp.stage.Name, out cannotPromoteReason);

                        // The next stage is promotable when it has no promotion, sequence is not
                        // enforced or this stage completed, and a next stage exists. For the last
                        // stage, nextStage is null, so this is always false.
                        bool canPromoteNext = sp.nextPromotion == null
                            && (!this.pipeline.EnforceStageSequence || sp.promotion?.PromotionStatus_Name == "Completed")
                            && sp.nextStage?.Name != null
                            && this.model.CanPromote(sp.nextStage.Name, out cannotPromoteNextReason);

                        return new
                        {
                            sp.stage,
                            sp.prevStage,
                            sp.nextStage,
                            sp.promotion,
                            sp.prevPromotion,
                            sp.nextPromotion,
                            sp.scheduled,
                            sp.nextScheduled,
                            canPromote,
                            cannotPromoteReason,
                            canPromoteNext,
                            cannotPromoteNextReason
                        };
                    }
                ).ToList();

                var createdItem = this.CreateBuildCreatedItem();
                // FirstOrDefault on an anonymous type yields null for a pipeline with no stages,
                // which leaves the created item without a separator.
                var first = stageInfos.FirstOrDefault();
                // The separator after "Created" follows the first stage: a play icon if it can be
                // deployed, a no-entry icon if it cannot, or the check icon if it already has a
                // promotion. With no stages it keeps the check set by CreateBuildCreatedItem.
                if (first != null && first.promotion == null)
                {
                    if (first.canPromote)
                        createdItem.SeparatorImageSrc = "/Resources/Images/pipelines/green-play-button.svg";
                    else
                        createdItem.SeparatorImageSrc = "/Resources/Images/pipelines/red-no-entry.svg";
                }
                else if (first != null)
                {
                    createdItem.SeparatorImageSrc = "/Resources/Images/pipelines/check.svg";
                }

                this.Add(createdItem);

                // Each stage adds exactly one item, built from its promotion if one exists or from
                // the stage definition otherwise.
                foreach (var info in stageInfos)
                {
                    Timeline4Item item;
                    // The stage is passed along so an AwaitingExecution promotion is drawn by
                    // CreateItemForExecutingPromotion.
                    if (info.promotion != null)
                    {
                        item = this.CreateItemForPromotion(info.promotion, info.stage);
                    }
                    else
                    {
                        // For an unpromoted stage the first matching case wins: a scheduled
                        // promotion, a normal deploy, a force option when the previous stage
                        // completed, or only a title link for users who may deploy.
                        item = new Timeline4Item(this.pipeline, info.stage);
                        if (info.scheduled != null)
                        {
                            var block = this.model.CanPerformDeploy(info.stage.Name)
                                ? InfoBlock.Pending(new ModalHyperLink(PromoteBuildPage.BuildUrl(this.build.Build_Id, info.stage.Name), "automatic"))
                                : InfoBlock.Pending("automatic");
                            item.Status = StatusType.Pending;

                            var scheduledItem = new Li();
                            // Once the scheduled date has passed and no promotion exists yet, the
                            // item reads "blocked"; before that, it shows the scheduled date.
                            if (DateTime.UtcNow > info.scheduled.PromoteOn_Date)
                            {
                                scheduledItem.InnerHtml = "<i>blocked</i>";
                                scheduledItem.Attributes["title"] = "will automatically deploy once all approvals are met";
                            }
                            else
                            {
                                scheduledItem.InnerText = WUtil.FormatUtcDateTime(info.scheduled.PromoteOn_Date, DateTimeFormat.Short);
                                scheduledItem.Attributes["title"] = "will automatically deploy once all approvals are met and time has passed";
                            }

                            item.Add(scheduledItem);
                            item.Add(new Li(block));
                        }
                        else if (info.canPromote)
                        {
                            var block = this.model.CanPerformDeploy(info.stage.Name)
                                ? InfoBlock.Pending(new ModalHyperLink(PromoteBuildPage.BuildUrl(this.build.Build_Id, info.stage.Name), "deploy"))
                                : InfoBlock.Pending("deploy");
                            item.Status = StatusType.Pending;
                            item.Add(new Li(block));
                        }
                        else if (info.prevPromotion?.PromotionStatus_Name == "Completed")
                        {
                            // Reached when the previous stage completed but canPromote is false,
                            // for example because model.CanPromote refused. A "force" link is
                            // shown when the user may force, plain text otherwise.
                            var block = this.model.CanPerformForce(info.stage.Name)
                                ? InfoBlock.Warning(new ModalHyperLink(PromoteBuildPage.BuildUrl(this.build.Build_Id, info.stage.Name), "force"))
                                : InfoBlock.Warning("force");
                            item.Status = StatusType.Warning;
                            item.Add(new Li(block));
                        }
                        else if (this.model.CanPerformDeploy(info.stage.Name))
                        {
                            // No action applies, so the stage title itself becomes a link to the
                            // promote page.
                            item.Title.Controls.Clear();
                            item.Title.Controls.Add(new ModalHyperLink(PromoteBuildPage.BuildUrl(this.build.Build_Id, info.stage.Name), info.stage.Name));
                        }
                    }

                    // The first matching rule picks the icon after this item: a check when the
                    // next stage is promoted, a clock when it is scheduled, a spinner while
                    // executing, no-entry on failure or a blocked next stage, and otherwise a
                    // spinner or play icon depending on this stage's AutoPromote. With no match
                    // the item keeps its default.
                    if (info.nextPromotion != null)
                        item.SeparatorImageSrc = "/Resources/Images/pipelines/check.svg";
                    else if (info.nextScheduled != null || info.nextPromotion?.PromotionStatus_Name == "AwaitingExecution")
                        item.SeparatorImageSrc = "/Resources/Images/pipelines/purple-clock.svg";
                    else if (info.promotion?.PromotionStatus_Name == "Executing")
                        item.SeparatorImageSrc = "/Resources/Images/pipelines/status-loading.gif";
                    else if (info.promotion?.PromotionStatus_Name == "Failed")
                        item.SeparatorImageSrc = "/Resources/Images/pipelines/red-no-entry.svg";
                    else if (info.promotion?.PromotionStatus_Name == "Completed" && !info.canPromoteNext)
                        item.SeparatorImageSrc = "/Resources/Images/pipelines/red-no-entry.svg";
                    else if (info.canPromoteNext)
                        item.SeparatorImageSrc = info.stage.AutoPromote ? "/Resources/Images/pipelines/status-loading.gif" : "/Resources/Images/pipelines/green-play-button.svg";

                    // Items are added in stage order, so the timeline order matches the pipeline
                    // definition.
                    this.Add(item);
                }

                // When the pipeline's post-deployment options do not deploy the release, a secured
                // "set deployed" item is appended. It shows success once the last stage's
                // promotion has completed.
                if (!this.pipeline.PostDeploymentOptions.DeployRelease)
                {
                    var deployedItem = new Timeline4Item(
                        new ModalHyperLink(DeployBuildPage.BuildUrl(this.build.Build_Id), "set deployed")
                            .ToSecuredLink(BuildMasterSecuredTask.Builds_DeployBuild, this.build.Application_Id)
                    );

                    if (stageInfos.LastOrDefault()?.promotion?.PromotionStatus_Name == "Completed")
                        deployedItem.Status = StatusType.Success;

                    this.Add(deployedItem);
                }
            }

            /// <summary>
            /// Shared first item: the short creation date (full date in the tooltip), then "by" and
            /// the creator. It starts with a check separator that callers may replace.
            /// </summary>
            private Timeline4Item CreateBuildCreatedItem()
            {
                var createdDate = new Li(WUtil.FormatUtcDateTime(this.build.CreatedOn_Date, DateTimeFormat.Short));
                createdDate.Attributes["title"] = WUtil.FormatUtcDateTime(this.build.CreatedOn_Date);
                var createdBy = new Li("by " + this.build.CreatedBy_User_Name);
                createdBy.Attributes["title"] = this.build.CreatedBy_User_Name;

                var item = new Timeline4Item(new LiteralHtml("Created"), createdDate, createdBy);
                item.SeparatorImageSrc = "/Resources/Images/pipelines/check.svg";
                return item;
            }

            /// <summary>
            /// Without a stage (history view) the title is the promotion's stage name. With a
            /// stage, the pipeline-aware item is used and AwaitingExecution promotions get the
            /// executing layout.
            /// </summary>
            private Timeline4Item CreateItemForPromotion(BuildPromotions_Extended promotion, PipelineStage stage = null)
            {
                if (stage != null && promotion.PromotionStatus_Name == "AwaitingExecution")
                    return this.CreateItemForExecutingPromotion(promotion, stage);

                var item = stage == null
                    ? new Timeline4Item(new Span(promotion.PipelineStage_Name))
                    : new Timeline4Item(this.pipeline, stage);

                // Status names compare case-insensitively: Completed maps to Success, Failed to
                // Failed, and anything else to Pending.
                var status = AH.Switch<string, StatusType>(promotion.PromotionStatus_Name, StringComparer.OrdinalIgnoreCase)
                    .Case("Completed", StatusType.Success)
                    .Case("Failed", StatusType.Failed)
                    .Default(StatusType.Pending)
                    .End();
                item.Status = status;

                // The most recent stage execution for this promotion supplies the date and status
                // code. With none, FirstOrDefault yields a default tuple whose date is
                // default(DateTime).
                var (executionDate, executionStatus) = this.model.StageExecutions
                    .Where(se => se.Promotion_Id == promotion.Promotion_Id)
                    .OrderByDescending(se => se.ExecutionStart_Date)
                    .Select(se => (se.ExecutionStart_Date, se.ExecutionStatus_Code))
                    .FirstOrDefault();

                // A default date means no stage execution was found, so the most recent target
                // execution for the promotion is tried next.
                if (executionDate == default(DateTime))
                {
                    (executionDate, executionStatus) = this.model.TargetExecutions
                        .Where(te => te.Promotion_Id == promotion.Promotion_Id)
                        .OrderByDescending(te => te.ExecutionStart_Date)
                        .Select(te => (te.ExecutionStart_Date, te.ExecutionStatus_Code))
                        .FirstOrDefault();
                }

                // With no execution of either kind, the promotion date is shown and the status is
                // treated as S, which leaves the item status unchanged.
                if (executionDate == default(DateTime))
                {
                    executionStatus = "S";
                    executionDate = promotion.Promoted_Date;
                }

                // Execution code W turns the item into a warning and E into a failure, overriding
                // the status taken from the promotion.
                if (executionStatus == "W")
                    item.Status = StatusType.Warning;
                else if (executionStatus == "E")
                    item.Status = StatusType.Failed;

                var dateItem = new Li();
                dateItem.InnerText = WUtil.FormatUtcDateTime(executionDate, DateTimeFormat.Short);
                // The tooltip pairs the promoting user's name with the execution date.
                dateItem.Attributes["title"] = WUtil.FormatFriendlyUserActionTime(promotion.PromotedBy_Name, executionDate);

                var detailsLink = new ModalHyperLink();
                detailsLink.Href = PromotionDetailsPage.BuildUrl(promotion.Promotion_Id);
                // The link text follows the promotion's own status ("resolve" only when it is
                // Failed), while the block colour below follows item.Status, which may have been
                // overridden by the execution code.
                detailsLink.InnerText = status == StatusType.Failed ? "resolve" : "details";

                var detailsBlock = new InfoBlock(detailsLink);
                detailsBlock.BlockType =
                    item.Status == StatusType.Failed ? InfoBlockType.Error :
                    item.Status == StatusType.Success ? InfoBlockType.Success :
                    item.Status == StatusType.Warning ? InfoBlockType.Warning :
                    InfoBlockType.Information;

                item.Add(dateItem);
                item.Add(new Li(detailsBlock));
                return item;
            }

            /// <summary>
            /// Draws a stage whose promotion is awaiting execution, always with Pending status.
            /// </summary>
            private Timeline4Item CreateItemForExecutingPromotion(BuildPromotions_Extended promotion, PipelineStage stage)
            {
                var item = new Timeline4Item(this.pipeline, stage);
                item.Status = StatusType.Pending;

                // Looks for the first stage execution for the same stage name whose run state is
                // not C. With none, a "pending" link to the promotion details is shown.
                var execution = this.model.StageExecutions.FirstOrDefault(e => e.PipelineStage_Name == promotion.PipelineStage_Name && e.ExecutionRunState_Code != "C");
                if (execution == null)
                {
                    item.Add(new Li(InfoBlock.Pending(new ModalHyperLink(PromotionDetailsPage.BuildUrl(promotion.Promotion_Id), "pending"))));
                }
                else if (execution.ExecutionRunState_Code == "X" || execution.ExecutionStart_Date < DateTime.UtcNow.AddMinutes(1))
                {
                    var executingBlock = new InfoBlock(new ModalHyperLink(PromotionDetailsPage.BuildUrl(promotion.Promotion_Id), "executing"));
                    executingBlock.BlockType = InfoBlockType.Executing;
                    item.Add(new Li(executingBlock));
                }
                else
                {
                    var scheduledItem = new Li();
                    scheduledItem.InnerText = WUtil.FormatUtcDateTime(execution.ExecutionStart_Date, DateTimeFormat.Short);
                    scheduledItem.Attributes["title"] = "will automatically execute at the scheduled time";
                    item.Add(scheduledItem);

                    var scheduledBlock = new InfoBlock(new ModalHyperLink(PromotionDetailsPage.BuildUrl(promotion.Promotion_Id), "scheduled"));
                    // Uses a plain block with the "scheduled" CSS class instead of one of the
                    // status styles.
                    scheduledBlock.BlockType = InfoBlockType.None;
                    scheduledBlock.Classes.Add("scheduled");
                    item.Add(new Li(scheduledBlock));
                }

                return item;
            }
        }

        /// <summary>
        /// Table of build variables with edit links, delete buttons and header actions, all gated
        /// on edit rights and template restrictions.
        /// </summary>
        private sealed class BuildVariables2 : Div
        {
            public BuildVariables2(BuildModel model)
            {
                var build = model.Build;
                // Editing requires an Active build and the modify-packages task for this
                // application.
                bool canEdit = build.BuildStatus_Name == "Active" && UserContext.Current.CanPerformTask(BuildMasterSecuredTask.Builds_ModifyBuildPackages, applicationId: build.Application_Id);
                // A missing release template counts as not restricted.
                bool restrictVariables = model.ReleaseTemplate?.RestrictVariables ?? false;

                this.Classes.Add("variable-value-container");

                var tblVariables = new StyledTable();
                var rendererFactory = new VariableValueRendererFactory(model);
                foreach (var variable in model.BuildVariables)
                {
                    // Each name gets a prefix by value type code: S gives '$', V gives '@', and
                    // any other code gives '%'.
                    char prefix = variable.ValueType_Code == "S" ? '$' : variable.ValueType_Code == "V" ? '@' : '%';

                    Element nameControl;
                    // A read-only name is shown when the user cannot edit or the template
                    // restricts variables; otherwise the name is a modal link that refreshes the
                    // table on close.
                    if (!canEdit || restrictVariables)
                    {
                        nameControl = new Span(prefix.ToString() + variable.Variable_Name);
                    }
                    else
                    {
                        nameControl = new ModalHyperLink
                        {
                            InnerText = prefix.ToString() + variable.Variable_Name,
                            Href = CreateOrEditBuildVariablePage.BuildUrl(build.Build_Id, variable.Variable_Name),
                            UpdateOnClose = tblVariables
                        };
                    }

                    tblVariables.Rows.Add(
                        new StyledTableRow(
                            new StyledTableCell(nameControl),
                            new StyledTableCell(rendererFactory.CreateRenderer(variable)) { Class = "fixed-width" },
                            new ActionButtonContainer(
                                new SmallDeleteActionButton(
                                    ActionHandlerDirective.Create<int, string>(DeleteBuildVariable, variable.Build_Id, variable.Variable_Name),
                                    "Deleting a variable may affect script executions. Are you sure you want to delete this variable?"
                                )
                                {
                                    UpdateOnClose = tblVariables,
                                    Visible = canEdit && !restrictVariables
                                }
                            )
                        )
                    );
                }

                // Restricted templates offer only "set variables"; otherwise "bulk edit" and "add"
                // are shown. The whole action area is hidden when the user cannot edit.
                var heading = new TitledContainerHeading(
                    "Build Variables",
                    new ActionButtonContainer(
                        restrictVariables
                            ? new ModalHyperLink(EditBuildVariablesFromTemplatePage.BuildUrl(build.Build_Id), "set variables")
                            : new SimplePageControl(
                                new ModalHyperLink(EditJsonBuildVariablesPage.BuildUrl(build.Build_Id), "bulk edit"),
                                " | ",
                                new ModalHyperLink
                                {
                                    InnerText = "add",
                                    Href = CreateOrEditBuildVariablePage.BuildUrl(build.Build_Id, null),
                                    UpdateOnClose = tblVariables
                                }
                            )
                    )
                    {
                        Visible = canEdit
                    }
                );

                // The empty-state paragraph appears only when the model has no build variables;
                // the table is rendered either way.
                var container = new TitledContainer(
                    heading,
                    tblVariables,
                    new P("There are no variables to display.") { Visible = model.BuildVariables.Count == 0 }
                );

                this.Controls.Add(container);
            }

            /// <summary>
            /// AJAX endpoint behind the delete buttons. The privilege check uses the application id
            /// read from the database for the given build.
            /// </summary>
            [AjaxMethod]
            [ForceManualTaskValidation]
            private static void DeleteBuildVariable(int buildId, string variableName)
            {
                // The build is looked up first so the check is scoped to the application that owns
                // the build.
                var applicationId = DB.Builds_GetBuildById(buildId).Application_Id;
                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Builds_ModifyBuildPackages, null, applicationId);
                DB.Variables_DeleteBuildVariable(buildId, variableName);
            }
        }

        /// <summary>
        /// Lists the build's packages with links to their feeds and buttons to deactivate,
        /// reactivate or remove them.
        /// </summary>
        private sealed class BuildPackageList : Div
        {
            public BuildPackageList(BuildModel model)
            {
                this.Classes.Add("build-package-list");

                // Keeps sources that are global or belong to this application, keyed by qualified
                // name. Taking the first of each group lets ToDictionary succeed when two sources
                // share a name.
                var sources = SDK.GetPackageSources()
                    .Where(src => !src.ResourceInfo.ApplicationId.HasValue || src.ResourceInfo.ApplicationId == model.Build.Application_Id)
                    .GroupBy(src => src.ResourceInfo.QualifiedName)
                    .ToDictionary(g => g.Key, g => g.FirstOrDefault());

                var tblPackages = new StyledTable();
                foreach (var package in model.Packages)
                {
                    var row = new StyledTableRow();
                    string iconName = null;
                    string packageUrl = null;

                    var packageType = PackageTypes.ToAttachedPackageType(package.PackageType_Code);
                    // A link and icon are produced only when the package's source name is found
                    // and its type matches the package type; otherwise both stay null.
                    if (sources.TryGetValue(package.PackageSource_Name, out var source) && packageType == source?.PackageType)
                    {
                        if (packageType == AttachedPackageType.NuGet)
                        {
                            if (!string.IsNullOrEmpty(source.ViewPackageUrl))
                            {
                                // Replaces the literal $PackageName and $PackageVersion
                                // placeholders, ignoring case. For example,
                                // ".../$PackageName/$PackageVersion" with Foo 1.2.0 becomes
                                // ".../Foo/1.2.0".
                                packageUrl = Regex.Replace(source.ViewPackageUrl, "\\$PackageName", package.Package_Name, RegexOptions.IgnoreCase);
                                packageUrl = Regex.Replace(packageUrl, "\\$PackageVersion", package.Version_Text, RegexOptions.IgnoreCase);
                            }
                            else if (source.FeedUrl.Contains("nuget.org/api"))
                            {
                                // Feeds whose URL contains the nuget.org API path link to the
                                // package's gallery page for that version.
                                packageUrl = "https://www.nuget.org/packages/" + package.Package_Name + "/" + package.Version_Text;
                            }
                            else
                            {
                                // Example: a feed ending in "/nuget/Main/" becomes "/feeds/Main",
                                // and the package link is that path plus "/Foo/1.2.0".
                                var feedUrl = Regex.Replace(source.FeedUrl, "/nuget/", "/feeds/", RegexOptions.IgnoreCase).TrimEnd('/');
                                packageUrl = feedUrl + "/" + package.Package_Name + "/" + package.Version_Text;
                            }

                            iconName = "nuget";
                        }
                        else
                        {
                            // Any other matching type uses the "/upack/" to "/feeds/" rewrite with
                            // the same name/version suffix and the upack icon.
                            var feedUrl = Regex.Replace(source.FeedUrl, "/upack/", "/feeds/", RegexOptions.IgnoreCase).TrimEnd('/');
                            packageUrl = feedUrl + "/" + package.Package_Name + "/" + package.Version_Text;
                            iconName = "upack";
                        }
                    }

                    // Opens in a new tab; the tooltip names the package source.
                    var packageLink = new A(packageUrl, package.Package_Name + " " + package.Version_Text) { Target = "_blank" };
                    packageLink.Attributes.Add("title", "View package on " + package.PackageSource_Name);

                    row.AddCell(
                        new Span(
                            new Img("/Resources/Images/Icons/package-" + iconName + ".svg"),
                            packageLink
                        )
                        {
                            Class = "remote-package-block"
                        }
                    );

                    // Active packages get one delete button, which deactivates them. Inactive ones
                    // get a redo button to reactivate and a confirmed delete that removes them
                    // from the build. Every button refreshes this list on close.
                    if ((bool)package.Active_Indicator)
                    {
                        row.AddCell(
                            new SmallDeleteActionButton(ActionHandlerDirective.CreateAsync<int, bool>(SetPackageActivation, package.Package_Id, false))
                            {
                                UpdateOnClose = this
                            }
                        );
                    }
                    else
                    {
                        row.AddCell(
                            new SmallRedoActionButton(ActionHandlerDirective.CreateAsync<int, bool>(SetPackageActivation, package.Package_Id, true))
                            {
                                UpdateOnClose = this
                            },
                            new SmallDeleteActionButton(ActionHandlerDirective.CreateAsync<int>(DeletePackage, package.Package_Id), "Are you sure you want to remove this package from the build?")
                            {
                                UpdateOnClose = this
                            }
                        );
                    }

                    // Inactive rows get the "inactive" class for styling.
                    if (!(bool)package.Active_Indicator)
                        row.Classes.Add("inactive");

                    tblPackages.Rows.Add(row);
                }

                this.Controls.Add(tblPackages);
            }

            /// <summary>
            /// Loads the package inside a transaction, validates privileges against its
            /// application, then sets the flag and commits. An unknown id commits nothing; if
            /// validation throws, the commit is skipped.
            /// </summary>
            [AjaxMethod]
            private static async Task SetPackageActivation(int packageId, bool active)
            {
                using (var db = new DB.Context())
                {
                    db.BeginTransaction();
                    var package = await db.Packages_GetPackageAsync(packageId);
                    if (package != null)
                    {
                        WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Builds_ModifyBuildPackages, null, package.Application_Id);
                        await db.Packages_SetActiveAsync(packageId, (YNIndicator)active);
                        db.CommitTransaction();
                    }
                }
            }

            /// <summary>
            /// Same pattern as SetPackageActivation, but deletes the package after the privilege
            /// check.
            /// </summary>
            [AjaxMethod]
            private static async Task DeletePackage(int packageId)
            {
                using (var db = new DB.Context())
                {
                    db.BeginTransaction();
                    var package = await db.Packages_GetPackageAsync(packageId);
                    if (package != null)
                    {
                        WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Builds_ModifyBuildPackages, null, package.Application_Id);
                        await db.Packages_DeletePackageAsync(packageId);
                        db.CommitTransaction();
                    }
                }
            }
        }

        /// <summary>
        /// Lists the build's container images with activation and removal buttons.
        /// </summary>
        private sealed class BuildContainerList : Div
        {
            public BuildContainerList(BuildModel model)
            {
                this.Classes.Add("build-container-list");
                // The source list is materialised once and passed to every row.
                var sources = SDK.GetContainerSources().ToList();
                this.Controls.Add(
                    new Div(
                        new StyledTable(
                            model.Containers.Select(p => CreateContainerRow(p, sources))
                        )
                    )
                );
            }

            /// <summary>
            /// Loads the container in a transaction and checks privileges for its application
            /// before changing the active flag. An unknown id leaves everything uncommitted.
            /// </summary>
            [AjaxMethod]
            private static async Task SetContainerActivation(int containerId, bool active)
            {
                using (var db = new DB.Context())
                {
                    db.BeginTransaction();
                    var container = await db.Containers_GetContainerAsync(containerId);
                    if (container != null)
                    {
                        WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Builds_ModifyBuildPackages, null, container.Application_Id);
                        await db.Containers_SetActiveAsync(containerId, (YNIndicator)active);
                        db.CommitTransaction();
                    }
                }
            }

            /// <summary>
            /// Deletes the container only after it is found and the privilege check passes,
            /// committing only in that case.
            /// </summary>
            [AjaxMethod]
            private static async Task DeleteContainer(int containerId)
            {
                using (var db = new DB.Context())
                {
                    db.BeginTransaction();
                    var container = await db.Containers_GetContainerAsync(containerId);
                    if (container != null)
                    {
                        WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Builds_ModifyBuildPackages, null, container.Application_Id);
                        await db.Containers_DeleteContainerAsync(containerId);
                        db.CommitTransaction();
                    }
                }
            }

            /// <summary>
            /// Row layout: an icon with "repository:tag", the image digest beneath, the tag again
            /// in its own cell, and the action buttons.
            /// </summary>
            private static StyledTableRow CreateContainerRow(Containers_Extended container, IList<SDK.ContainerSourceInfo> sources)
            {
                var row = new StyledTableRow(
                    new Div(
                        new Span(
                            new Img("/Resources/Images/Icons/package-romp.svg"),
                            new Span(container.Repository_Name + ":" + container.Tag_Name)
                        )
                        {
                            Class = "remote-container-block"
                        },
                        new Div(container.Image_Digest?.ToString() ?? "(unknown digest)") { Class = "hash" }
                    ),
                    container.Tag_Name,
                    new ActionButtonContainer(getActionButtons())
                );
                // The "romp" class is added to every container row.
                row.Classes.Add("romp");
                return row;

                // Local iterator, evaluated when the button container enumerates it. Active
                // containers get a deactivate button; inactive ones get reactivate plus a
                // confirmed delete.
                IEnumerable<object> getActionButtons()
                {
                    if ((bool)container.Active_Indicator)
                    {
                        yield return new SmallDeleteActionButton(ActionHandlerDirective.CreateAsync<int, bool>(SetContainerActivation, container.Container_Id, false));
                    }
                    else
                    {
                        yield return new SmallRedoActionButton(ActionHandlerDirective.CreateAsync<int, bool>(SetContainerActivation, container.Container_Id, true));
                        yield return new SmallDeleteActionButton(ActionHandlerDirective.CreateAsync<int>(DeleteContainer, container.Container_Id), "Are you sure you want to remove this container from the build?");
                    }
                }
            }
        }
    }
}
