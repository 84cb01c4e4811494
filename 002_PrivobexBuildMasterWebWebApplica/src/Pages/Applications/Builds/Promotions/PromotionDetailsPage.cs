/*
 * Renders a modal page about one build's promotion to a pipeline stage: its status, who promoted
 * it and when, the approvals received for that stage, the executions run for it, and a deploy or
 * re-deploy button. The promotion, an environment name-to-id map and the build model are each
 * loaded lazily, so the privilege check and the rendering share a single load of each. The build
 * model is built from the promotion's build id, so it may only be touched once the promotion is
 * known to exist. The privilege check asks for DeployRelease on every environment tied to the
 * stage, or on the application alone when none is found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds.Promotions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Builds.Promotions
{
    [Privobex.Web.PageFree.ModalPage(MinimumHeight = 550, MinimumWidth = 700)]
    [Privobex.Web.PageFree.CanonicalUrl("/builds/promotion")]
    [Privobex.Security.SecuredTaskRequired(BuildMasterSecuredTask.DeployRelease)]
    internal sealed class PromotionDetailsPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Each Lazy runs its loader at most once per page instance, on first access through the
        /// matching property below.
        /// </summary>
        private readonly Lazy<BuildPromotions_Extended> getPromotion;
        private readonly Lazy<Dictionary<string, int>> getEnvironments;
        private readonly Lazy<DataModels.BuildModel> getBuildModel;

        private BuildPromotions_Extended promotion => this.getPromotion.Value;
        private Dictionary<string, int> environments => this.getEnvironments.Value;
        private DataModels.BuildModel buildModel => this.getBuildModel.Value;

        public PromotionDetailsPage()
        {
            this.getPromotion = new Lazy<BuildPromotions_Extended>(() => DB.Builds_GetPromotion(this.PromotionId));
            // Names are matched case-insensitively, so two environments whose names differ only in
            // case would make ToDictionary throw.
            this.getEnvironments = new Lazy<Dictionary<string, int>>(() => DB.Environments_GetEnvironments().ToDictionary(e => e.Environment_Name, e => e.Environment_Id, StringComparer.OrdinalIgnoreCase));
            // Reads the promotion, so forcing this while the promotion is null throws; both entry
            // points check the promotion for null before they reach the build model.
            this.getBuildModel = new Lazy<DataModels.BuildModel>(() => new DataModels.BuildModel(this.promotion.Build_Id));
        }

        /// <summary>
        /// Bound from the query string under the same name that BuildUrl writes, so a renamed
        /// property still round-trips.
        /// </summary>
        [Privobex.Web.HttpArgs.QueryStringArgument]
        public int PromotionId { get; set; }

        public static string BuildUrl(int promotionId) => Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<PromotionDetailsPage>(SimplePageBase.Arg(nameof(PromotionId), promotionId));

        protected override void CreateChildControls()
        {
            // An unknown promotion id yields no content; the modal simply closes.
            if (this.promotion == null)
            {
                this.CloseModalWindow();
                return;
            }

            // With a release this gives, for example, "App 1.2 (Build 5) to Test". Without one it
            // gives "App Build 5 to Test".
            this.Title = promotion.Release_Id != null
                ? promotion.Application_Name + ' ' + promotion.Release_Name + " (Build " + promotion.Build_Number + ") to " + promotion.PipelineStage_Name
                : promotion.Application_Name + " Build " + promotion.Build_Number + " to " + promotion.PipelineStage_Name;

            // Sections appear in this order: details, approvals, executions, then the deploy and
            // close buttons.
            this.MainContent.Add(
                this.BuildPromotionDetails(),
                BuildApprovalsDetails(this.buildModel, this.promotion.PipelineStage_Name),
                BuildExecutionLinks(this.buildModel, this.promotion.PipelineStage_Name),
                new ActionButtonContainer(
                    this.BuildDeployButton(),
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// The status badge maps status names case-insensitively, and any other name shows as
        /// Unknown. The override link is hidden for Completed and Executing, compared in exact
        /// case, and when the build model denies forcing for this stage. The override note appears
        /// only when an override date is set. "(forced)" appears only when the indicator is true,
        /// not when it is null.
        /// </summary>
        private ISimpleControl BuildPromotionDetails()
        {
            return new TitledContainer(
                title: "Stage Promotion Details",
                content: new StyledTable(
                    new StyledTableRow(
                        "Status",
                        new StyledTableCell(
                            new InfoBlock(this.promotion.PromotionStatus_Name)
                            {
                                Solid = false,
                                BlockType = AH.Switch<string, InfoBlockType>(this.promotion.PromotionStatus_Name, StringComparer.OrdinalIgnoreCase)
                                .Case("AwaitingExecution", InfoBlockType.Pending)
                                .Case("Completed", InfoBlockType.Success)
                                .Case("Executing", InfoBlockType.Executing)
                                .Case("Failed", InfoBlockType.Error)
                                .Default(InfoBlockType.Unknown)
                                .End()
                            },
                            " ",
                            new Privobex.Web.Controls.SimpleHtml.A(OverrideStatusPage.BuildUrl(this.promotion.Promotion_Id), "[override]")
                            {
                                Visible = this.promotion.PromotionStatus_Name != "Completed"
                                    && this.promotion.PromotionStatus_Name != "Executing"
                                    && this.buildModel.CanPerformForce(this.promotion.PipelineStage_Name)
                            },
                            new Div("Overridden " + WUtil.FormatUtcDateTime(this.promotion.StatusOverridden_Date, DateTimeFormat.DateTimeShortNoSeconds) + " by " + this.promotion.StatusOverriddenBy_User_Name + ": " + this.promotion.StatusOverriddenReason_Text)
                            {
                                Visible = this.promotion.StatusOverridden_Date != null,
                                Style = "font-style:italic;"
                            }
                        )
                    ),
                    new StyledTableRow(
                        "Promoted",
                        new StyledTableCell(
                            WUtil.FormatUtcDateTime(this.promotion.Promoted_Date, DateTimeFormat.DateTimeShortNoSeconds) + " by " + this.promotion.PromotedBy_Name,
                            new Span(" (forced)") { Visible = this.promotion.Forced_Indicator == true },
                            new Div(new I(this.promotion.Comments_Text ?? string.Empty)) { Visible = !string.IsNullOrWhiteSpace(this.promotion.Comments_Text) }
                        )
                    )
                )
            );
        }
        /// <summary>
        /// Approvals are filtered to this stage by case-insensitive name. An empty list shows the
        /// placeholder paragraph, and the table stays hidden.
        /// </summary>
        private static ISimpleControl BuildApprovalsDetails(DataModels.BuildModel buildModel, string stageName)
        {
            var approvalsReceived = buildModel.BuildApprovalsReceived.Where(a => string.Equals(a.PipelineStage_Name, stageName, StringComparison.OrdinalIgnoreCase)).ToList();

            return new TitledContainer(
                title: "Approvals",
                new P("No approvals were received for this stage.")
                {
                    Visible = approvalsReceived.Count == 0
                },
                new StyledTable(
                    approvalsReceived.Select(a => new StyledTableRow(
                        a.Requirement_Description,
                        new Span(
                            WUtil.FormatFriendlyUserActionTime(a.User_Name, a.Received_Date, DateTimeFormat.DateTimeShortNoSeconds),
                            new Div(new I(a.Comments_Text))
                        )
                    ))
                )
                {
                    // Only one of the placeholder and the table is visible at a time, because both
                    // test the same count.
                    Visible = approvalsReceived.Count > 0
                }
            );
        }
        /// <summary>
        /// Collects executions for the stage as tuples of execution id, start date, run state code,
        /// status code and an optional environment id, then shows them newest first.
        /// </summary>
        private static ISimpleControl BuildExecutionLinks(DataModels.BuildModel buildModel, string stageName)
        {
            var stageExecutions = buildModel.StageExecutions.Where(se => string.Equals(se.PipelineStage_Name, stageName, StringComparison.OrdinalIgnoreCase)).ToList();
            var targetExecutions = buildModel.TargetExecutions.Where(te => string.Equals(te.PipelineStage_Name, stageName, StringComparison.OrdinalIgnoreCase)).ToList();

            int? appId = buildModel.Build.Application_Id;
            var executions = new List<(int, DateTime, string, string, int?)>();

            // With no stage-level executions, each target execution of the stage becomes its own
            // row, carrying its environment.
            if (stageExecutions.Count == 0 && targetExecutions.Count > 0)
            {
                executions.AddRange(targetExecutions.Select(te => (te.Execution_Id, te.ExecutionStart_Date, te.ExecutionRunState_Code, te.ExecutionStatus_Code, te.Environment_Id)));
            }
            else if (stageExecutions.Count > 0)
            {
                // When stage-level executions exist, target executions not linked to one of them
                // are left out. For example, stage execution 10 with targets 11 and 12 gives one
                // row for 10 with no environment, while stage execution 20 with only target 21
                // gives a row for 21 with 21's environment.
                foreach(var se in stageExecutions)
                {
                    var seTargets = targetExecutions.Where(te => te.PipelineStageDeploymentExecution_Id == se.Execution_Id).ToList();
                    if (seTargets.Count == 1)
                        executions.Add((seTargets[0].Execution_Id, seTargets[0].ExecutionStart_Date, seTargets[0].ExecutionRunState_Code, seTargets[0].ExecutionStatus_Code, seTargets[0].Environment_Id));
                    else
                        executions.Add((se.Execution_Id, se.ExecutionStart_Date, se.ExecutionRunState_Code, se.ExecutionStatus_Code, null));
                }
            }

            return new TitledContainer(
                title: "Executions",
                new P("Nothing was executed for this stage.")
                {
                    Visible = executions.Count == 0
                },
                new StyledTable(
                    executions.OrderByDescending(e => e.Item2).Select(
                        x => new StyledTableRow(
                            new Privobex.Web.Controls.SimpleHtml.A(ExecutionDetailsPage.BuildUrl(x.Item1), WUtil.FormatUtcDateTime(x.Item2, DateTimeFormat.DateTimeShortNoSeconds)) { Target = "_top" }.ToSecuredLink(BuildMasterSecuredTask.ExecutionsView_Logs, projectId: appId, environmentId: x.Item5),
                            BuildStateAndStatusInfoBlock(x.Item3, x.Item4)
                        )
                    )
                )
                {
                    Visible = executions.Count > 0
                }
            );
        }
        /// <summary>
        /// Returns an empty literal when the build model denies deploying to this stage. Otherwise
        /// both labels lead to the same scheduling page for this promotion.
        /// </summary>
        private ISimpleControl BuildDeployButton()
        {
            var control = new LiteralHtml();
            if (!this.buildModel.CanPerformDeploy(this.promotion.PipelineStage_Name))
                return control;

            // Only stage-level executions count as a previous deployment here. Target executions
            // alone still produce "Deploy".
            if (this.buildModel.StageExecutions.Any(se => string.Equals(se.PipelineStage_Name, this.promotion.PipelineStage_Name, StringComparison.OrdinalIgnoreCase)))
            {
                return new ButtonLink(Pages.Builds.Promotions.ScheduleExecutionPage.BuildUrl(this.PromotionId), "Re-Deploy to " + this.promotion.PipelineStage_Name);
            }
            else
            {
                return new ButtonLink(Pages.Builds.Promotions.ScheduleExecutionPage.BuildUrl(this.PromotionId), "Deploy to " + this.promotion.PipelineStage_Name);
            }
        }

        /// <summary>
        /// A missing promotion skips every scoped check, leaving only whatever the page-level
        /// requirement enforces.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
            if (this.promotion == null)
                return;

            var environmentIds = new List<int>();

            // Stage targets count only while the promotion is waiting or running, since they name
            // the environments it is about to deploy to.
            if(this.promotion.PromotionStatus_Name == "Executing" || this.promotion.PromotionStatus_Name == "AwaitingExecution")
            {
                // The null-conditional covers only the build model; a stage that no longer exists
                // in the pipeline contributes no environments.
                var stage = this.buildModel?.Pipeline.TryGetStage(this.promotion.PipelineStage_Name);
                if (stage != null)
                {
                    // Targets without an environment name are skipped, and so are names missing
                    // from the environment map.
                    foreach (var envName in stage.Targets.Where(t => !string.IsNullOrWhiteSpace(t.EnvironmentName)).Select(t => t.EnvironmentName))
                    {
                        if (this.environments.TryGetValue(envName, out var envId))
                            environmentIds.Add(envId);
                    }
                }
            }

            // Every environment that a target execution of this stage touched is checked, and
            // duplicates are kept, so one id may be validated more than once.
            environmentIds.AddRange(this.buildModel.TargetExecutions.Where(e => e.Environment_Id != null && string.Equals(e.PipelineStage_Name, this.promotion.PipelineStage_Name, StringComparison.OrdinalIgnoreCase)).Select(e => e.Environment_Id.Value));

            // Each validation runs separately. For example, an awaiting promotion whose stage
            // targets Test and Prod, with one past target execution in Test, validates Test, Prod
            // and Test again.
            foreach (var envId in environmentIds)
            {
                var task = new Privobex.Security.ScopedTask(Privobex.Security.BuildMasterSecuredTask.DeployRelease, promotion.Application_Id, environmentId: envId);
                Privobex.Security.UserContext.Current.ValidatePrivileges(ref task);
            }
            // When no environment could be tied to the stage, the check falls back to
            // DeployRelease scoped to the application alone.
            if (environmentIds.Count == 0)
            {
                var task = new Privobex.Security.ScopedTask(Privobex.Security.BuildMasterSecuredTask.DeployRelease, projectId: promotion.Application_Id);
                Privobex.Security.UserContext.Current.ValidatePrivileges(ref task);
            }
        }

        /// <summary>
        /// The run state takes precedence over the status, so an executing or pending run shows its
        /// state name whatever its status code is. Once the run is neither, the status decides
        /// between warning, success and failure. Any other pair is reported verbatim, for example
        /// state Q with status N gives "Q:N is unknown".
        /// </summary>
        internal static InfoBlock BuildStateAndStatusInfoBlock(string state, string status)
        {
            InfoBlock block;
            if (state == "X")
            {
                block = InfoBlock.Executing(ExecutionRunState.GetName(state));
            }
            else if (state == "P")
            {
                block = InfoBlock.Pending(ExecutionRunState.GetName(state));
            }
            else if (status == "W")
            {
                block = InfoBlock.Warning("Succeeded (with warnings)");
            }
            else if (status == "S")
            {
                block = InfoBlock.Success("Succeeded");
            }
            else if (status == "E")
            {
                block = InfoBlock.Error("Failed");
            }
            else
            {
                block = InfoBlock.Unknown(state + ":" + status + " is unknown");
            }

            // Every block returned here is solid, unlike the promotion status badge, which is set
            // to not solid.
            block.Solid = true; return block;
        }
    }
}
