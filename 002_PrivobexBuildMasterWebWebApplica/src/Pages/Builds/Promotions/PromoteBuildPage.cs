/*
 * Renders the "Deploy Build" modal for one build and one pipeline stage. It shows a status table
 * with readiness, schedule, manual approvals, deployment plan and comments, plus variable prompts
 * and a deploy button. CreateChildControls fills the permission and state fields first; the
 * CreateStatusRow, CreateDateRow and CreateDeploymentPlanRow helpers read them to fill the row
 * fields. The deploy button promotes, deploys and starts the execution dispatcher. The schedule
 * row's "cancel" link calls the static AJAX method CancelSchedulePromotion, and only that row is
 * then re-rendered. When the build is already scheduled for the stage, the input controls and the
 * deploy button are hidden.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Web.WebApplication.Controls.Variables;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Builds.Promotions
{
    [ModalPage]
    [PageTitle("Deploy Build")]
    [CanonicalUrl("/builds/promote")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ApplyRelease)]
    internal sealed class PromoteBuildPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        [QueryStringArgument]
        public int BuildId { get; set; }
        [QueryStringArgument]
        public string StageName { get; set; }

        /// <summary>
        /// These rows are fields rather than locals because the helper methods add their cells, and
        /// the partial-render registration has to refer to the same instances.
        /// </summary>
        private readonly StyledTableRow trStatus = new StyledTableRow("Status:");
        private readonly StyledTableRow trSchedule = new StyledTableRow("Schedule:");
        private readonly StyledTableRow trDeploymentPlan = new StyledTableRow("Script:");

        private BuildModel buildModel;
        private bool canDeploy;
        private bool canPromote;
        private string cannotPromoteMessage;

        public static string BuildUrl(int buildId, string stageName, bool? force = null) => HttpArgumentProvider.BuildUrl<PromoteBuildPage>(Arg(nameof(BuildId), buildId), Arg(nameof(StageName), stageName));

        /// <summary>
        /// Both properties are evaluated on every access and match the stage name
        /// case-insensitively; scheduled is null when no scheduled promotion exists for this stage.
        /// </summary>
        private PipelineStage stage => this.buildModel.Pipeline?.TryGetStage(this.StageName);
        private Data.Tables.BuildPromotionsScheduled_Extended scheduled => this.buildModel.ScheduledBuildPromotions.FirstOrDefault(p => string.Equals(p.PipelineStage_Name, this.StageName, StringComparison.OrdinalIgnoreCase));

        protected override void CreateChildControls()
        {
            // The model and the three flags must be set before the early-exit test and before any
            // Create*Row call, since all of these read them.
            this.buildModel = new BuildModel(this.BuildId, null);
            this.canDeploy = this.buildModel.CanPerformDeploy(this.StageName);
            this.canPromote = this.buildModel.CanPromote(this.StageName, out this.cannotPromoteMessage);

            // The modal closes immediately in four cases: the build is missing, a promotion to
            // this stage already exists, the stage is not in the pipeline, or the user cannot
            // deploy there. Each later step therefore may assume a non-null stage.
            if (this.buildModel.Build == null || this.buildModel.BuildPromotions.Any(p => string.Equals(p.PipelineStage_Name, this.StageName, StringComparison.OrdinalIgnoreCase)) || this.stage == null || !this.canDeploy)
            {
                this.CloseModalWindow();
                return;
            }

            var ctlVariablePrompts = VariablePrompts.ForPromotion(this.buildModel, this.StageName);
            // Once a promotion is scheduled, the prompts and the comments box are hidden; the
            // scheduled promotion runs without this form's input.
            ctlVariablePrompts.Visible = this.scheduled == null;

            var txtComments = new AhTextInput { Placeholder = "None", Visible = this.scheduled == null };

            var deployTo = new StyledTableRow("Deploy to:", this.StageName, "");
            if (!string.IsNullOrEmpty(this.stage?.Description))
            {
                // Controls[1] is the value cell, so the stage description appears in italics
                // beneath the stage name.
                deployTo.Controls[1].Controls.Add(new Div(new I(this.stage.Description)));
            }

            this.CreateStatusRow();
            this.CreateDateRow();

            var checklist = new StyledTableRow("Manual Approvals:", new ManualApprovalChecklist(this.buildModel, this.stage), "");

            this.CreateDeploymentPlanRow();

            var trComments = new StyledTableRow("Comments:", txtComments, "");

            // The button shows only when nothing is scheduled and CanPromote succeeded; a blocked
            // stage instead shows the warning and optional "force" link from CreateStatusRow.
            var promoteButton = new PostBackButtonLink
            {
                InnerText = "Deploy to " + this.StageName,
                ClickAsync = async () =>
                 {
                     // The promotion is created first, because its id is needed for the
                     // deployment. The "Execution Dispatcher" executer is then run, and the modal
                     // redirects to the new execution.
                     int promotionId = await this.buildModel.PromoteBuildAsync(this.StageName, txtComments.Value.NullIf(string.Empty), false);
                     int executionId = await this.buildModel.DeployBuildAsync(promotionId, ctlVariablePrompts.GetVariableValues(), null);
                     BuildMasterServiceMessenger.RunExecuter("Execution Dispatcher");
                     this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(executionId));
                 },
                Visible = this.scheduled == null && this.canPromote
            };

            var actionContainer = new ActionButtonContainer(promoteButton, new CloseModalButtonLink());

            var div = new Div(ctlVariablePrompts);
            // Registers these controls for partial rendering, so that one of them (such as
            // trSchedule after "cancel") can be refreshed without reloading the whole modal.
            this.HeadContent.Add(new PartialRenderSetRegistration(this.trStatus, this.trSchedule, checklist, actionContainer, div, trComments));

            this.MainContent.Add(
                new StyledTable(deployTo, this.trStatus, this.trSchedule, this.trDeploymentPlan, checklist, trComments)
                {
                    Class = "status"
                },
                div,
                actionContainer
            );
        }

        private void CreateStatusRow()
        {
            // The status row always gets exactly two cells, a message and an action, so that its
            // layout matches the other two-column rows.
            if (!this.canPromote)
            {
                this.trStatus.Cells.Add(
                    new StyledTableCell(
                        InfoBlock.Warning("Deployment to " + this.StageName + " blocked"),
                        new P(new I(this.cannotPromoteMessage))
                    )
                );
                this.trStatus.Cells.Add(
                    new StyledTableCell(
                        new A(ForceBuildPage.BuildUrl(this.BuildId, this.StageName), "force") { Visible = this.buildModel.CanPerformForce(this.StageName) }
                    )
                );
            }
            else
            {
                this.trStatus.Cells.Add(new StyledTableCell(InfoBlock.Success("Ready for Deployment to " + this.StageName)));
                this.trStatus.Cells.Add(new StyledTableCell());
            }
        }

        private void CreateDateRow()
        {
            // Without a schedule, the "schedule" link opens SchedulePromotionPage; with one, a
            // description is shown along with a "cancel" link. Both links are visible only when
            // canDeploy is true.
            if (this.scheduled == null)
            {
                this.trSchedule.Cells.Add(new StyledTableCell(new I("not scheduled")));
                this.trSchedule.Cells.Add(
                    new StyledTableCell(
                        new A(SchedulePromotionPage.BuildUrl(this.BuildId, this.StageName), "schedule") { Visible = this.canDeploy }
                    )
                );
            }
            else
            {
                // Example: a promotion scheduled for 10:00 UTC and viewed at 11:00 shows
                // "Automatic, once all pre-deployment checks are met"; viewed at 09:00, it shows
                // "After" followed by the formatted time.
                if (this.scheduled.PromoteOn_Date <= DateTime.UtcNow)
                {
                    this.trSchedule.Cells.Add(new StyledTableCell("Automatic, once all pre-deployment checks are met"));
                }
                else
                {
                    this.trSchedule.Cells.Add(new StyledTableCell("After " + WUtil.FormatUtcDateTime(this.scheduled.PromoteOn_Date, DateTimeFormat.DateTime) + ", if all pre-deployment checks are met"));
                }
                // Clicking "cancel" runs CancelSchedulePromotion over AJAX; UpdateOnClose then
                // re-renders only trSchedule.
                this.trSchedule.Cells.Add(
                    new StyledTableCell(
                        new ActionHyperLink(ActionHandlerDirective.Create(CancelSchedulePromotion, this.BuildId, this.StageName), "cancel")
                        {
                            Visible = this.canDeploy,
                            UpdateOnClose = new PartialRenderDirective(this.trSchedule)
                        }
                    )
                );
            }
        }

        private void CreateDeploymentPlanRow()
        {
            string describeTarget(PipelineStageTarget target)
            {
                // Example: a target with plan "Deploy" in ServerGroup context and environment
                // "Prod" gives "Deploy to all servers in Prod". RoleAndGroup lists role names plus
                // the environment, Server lists server names, and any other context gives "(no
                // servers)".
                var planAndServers = target.DefaultServerContext == DefaultTargetServerContext.ServerGroup
                    ? "to all servers in " + target.EnvironmentName
                    : target.DefaultServerContext == DefaultTargetServerContext.RoleAndGroup
                    ? "to " + string.Join(", ", target.ServerRoleNames) + " servers in " + target.EnvironmentName
                    : target.DefaultServerContext == DefaultTargetServerContext.Server
                    ? "to " + string.Join(", ", target.ServerNames)
                    : "(no servers)";

                return target.PlanName + " " + planAndServers;
            }

            var container = new StyledTableCell();
            // cell marks where the target description will go. It starts as the table cell itself;
            // when pre- or post-deployment steps exist, it becomes the middle item of a three-item
            // list (pre, targets, post).
            Element cell = container;

            if (this.stage.PreDeploymentSteps.Any() || this.stage.PostDeploymentSteps.Any())
            {
                var preDeployment = new Li("Pre-deployment: ");
                if (this.stage.PreDeploymentSteps.Count == 0)
                {
                    preDeployment.Controls.Add(new I("none"));
                }
                else if (this.stage.PreDeploymentSteps.Count == 1)
                {
                    preDeployment.Controls.Add(new LiteralHtml(PrePostScript.Parse(this.stage.PreDeploymentSteps[0]).GetDescription().ToHtml()));
                }
                else
                {
                    preDeployment.Controls.Add(
                        new Ol(
                            this.stage.PreDeploymentSteps.Select(s => new Li(new LiteralHtml(PrePostScript.Parse(s).GetDescription().ToHtml())))
                        )
                    );
                }

                // This empty item, placed between the pre and post items in the Ol, receives the
                // target text further down.
                cell = new Li();
                var postDeployment = new Li("Post-deployment: ");
                if (this.stage.PostDeploymentSteps.Count == 0)
                {
                    postDeployment.Controls.Add(new I("none"));
                }
                else if (this.stage.PostDeploymentSteps.Count == 1)
                {
                    postDeployment.Controls.Add(new LiteralHtml(PrePostScript.Parse(this.stage.PostDeploymentSteps[0].Script).GetDescription().ToHtml()));
                }
                else
                {
                    postDeployment.Controls.Add(
                        new Ol(
                            this.stage.PostDeploymentSteps.Select(s => new Li(new LiteralHtml(PrePostScript.Parse(s.Script).GetDescription().ToHtml())))
                        )
                    );
                }

                container.Controls.Add(new Ol(preDeployment, cell, postDeployment));
            }

            if (this.stage.Targets.Count == 0)
            {
                cell.Controls.Add(new I("none"));
            }
            else if (this.stage.Targets.Count == 1)
            {
                cell.Controls.Add(new Span(describeTarget(this.stage.Targets[0])));
            }
            else
            {
                // With several targets, the list is ordered (Ol) unless the stage runs its targets
                // in parallel (Ul). cell then moves into that list, so each target becomes one Li.
                var list = this.stage.TargetExecutionMode != Privobex.BuildMaster.Pipelines.TargetExecutionMode.Parallel
                    ? (Element)new Ol()
                    : new Ul();
                cell.Controls.Add(new LiteralHtml("Deployment Targets:"));
                cell.Controls.Add(list);
                cell = list;

                foreach (var target in this.stage.Targets)
                    cell.Controls.Add(new Li(describeTarget(target)));
            }

            this.trDeploymentPlan.Cells.Add(container);
            // The second cell links to the pipeline's overview; Target "_top" opens it outside the
            // modal frame.
            this.trDeploymentPlan.Cells.Add(new StyledTableCell(new A(Pages.Pipelines.PipelineOverviewPage.BuildUrl(this.buildModel.PipelineLoadResults.PipelineId, (ApplicationId)this.buildModel.Build.Application_Id), "view pipeline") { Target = "_top" }));
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {
        }

        [Privobex.Web.Handlers.AjaxMethod]
        private static void CancelSchedulePromotion(int buildId, string stageName)
        {
            var build = new BuildModel(buildId, null);
            if (build.CanPerformDeploy(stageName))
            {
                DB.Promotions_SchedulePromotion(
                    build_Id: buildId,
                    pipelineStage_Name: stageName,
                    promoteOn_Date: null,
                    scheduler_UserName: null,
                    scheduled_Reason: null
                );

            }
        }

        protected override void AddSideBySideResources()
        {
            // Adds the stylesheet for this page alongside its other resources.
            base.IncludeClientResource(new Privobex.Web.ClientResources.StylesheetResource("/pages/builds/promotions/promotebuildpage.cs.css"));
        }
    }
}
