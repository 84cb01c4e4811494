/*
 * Shows a modal form that deploys an existing promotion's build to its pipeline stage, either now
 * or at a chosen local date and time. CreateChildControls loads the promotion and its build, and
 * throws if the current user cannot deploy to that stage. If the pipeline or stage is gone, it
 * shows an error and builds no form. Otherwise it builds a schedule dropdown, date/time inputs and
 * variable prompts. The button's async handler queues the deployment, runs the dispatcher only for
 * "now", and closes the modal with a follow-up page URL.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Web.WebApplication.Controls.Variables;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.Extensibility.UserDirectories;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Builds.Promotions
{
    /// <summary>
    /// Opens as a modal window at least 600 wide and 400 high, reachable at the canonical URL.
    /// </summary>
    [ModalPage(Height = 400, MinimumWidth = 600)]
    [CanonicalUrl("/builds/execution/schedule")]
    internal sealed class ScheduleExecutionPage : BuildMasterSimplePage, Web.Security.IPrivilegesValidator
    {
        /// <summary>
        /// Bound from the query string; identifies the promotion whose stage is being deployed.
        /// </summary>
        [QueryStringArgument]
        public int PromotionId { get; set; }

        /// <summary>
        /// Produces this page's URL with the promotion id as its only query argument.
        /// </summary>
        public static string BuildUrl(int promotionId) => HttpArgumentProvider.BuildUrl<ScheduleExecutionPage>(Arg(nameof(PromotionId), promotionId));

        protected override void CreateChildControls()
        {
            var promotion = DB.Builds_GetPromotion(this.PromotionId);
            var build = new BuildModel(promotion.Build_Id);
            // The denial exception names the current user, so UserInfo must be a user-directory
            // principal or the cast throws.
            if (!build.CanPerformDeploy(promotion.PipelineStage_Name)) throw new SecuredTaskDeniedException(BuildMasterSecuredTask.ScheduleDeployPipelineStage, ((IUserDirectoryPrincipal)UserContext.Current.UserInfo).Name);

            var pipelineStage = promotion.PipelineStage_Name;
            var pipeline = build.Pipeline;

            this.Title = "Deploy to " + pipelineStage;

            // A null pipeline short-circuits to null, so a missing pipeline and a missing stage
            // both take this branch.
            if (pipeline?.TryGetStage(pipelineStage) == null)
            {
                this.MainContent.Add(InfoBox.Error("The pipeline (" + promotion.Pipeline_Name + ") or stage (" + promotion.PipelineStage_Name + ") no longer exists."));
                // Returning here leaves only the error box: no options, no inputs and no deploy
                // button.
                return;
            }

            // if a user is trying to deploy a build that has already been successfuldeployed to this stage, warn them
            if (build.StageExecutions.Any(se => se.Promotion_Id == this.PromotionId && se.ExecutionStatus_Code == "S"))
            {
                // Only a warning; the form below is still built and a redeploy is allowed.
                this.MainContent.Add(InfoBox.Warning("This build has already been successfully deployed to the " + pipelineStage + " stage. "));
            }

            var ddlOptions = new SelectList { IsIdRequired = true };
            // "now" is preselected, so the client script below starts with the date/time fields
            // hidden.
            ddlOptions.Items.Add(new SelectListItem("Deploy immediately", "now", true));
            ddlOptions.Items.Add(new SelectListItem("Deploy at a specific time...", "later"));

            // Both inputs default to the current local time, so these values are valid even when
            // the user never reveals them.
            var txtPromotionDate = new AhDateInput { Value = DateTime.Now, Required = true };
            var txtPromotionTime = new TimePicker { TimeFromMidnight = DateTime.Now.TimeOfDay, Required = true };

            var ctlVariablePrompts = VariablePrompts.ForPromotion(build, pipelineStage);

            var btnSchedule = new PostBackButtonLink
            {
                InnerText = $"Deploy to {pipelineStage}",
                ClickAsync = async () =>
                {
                    // The deployment is queued on both paths, with the date/time fields combined.
                    // A date at midnight plus a time of 14:30 gives 14:30 local that day, which is
                    // then converted to UTC. With "now", the fields still hold their page-load
                    // defaults.
                    int executionId = await build.DeployBuildAsync(promotion.Promotion_Id, ctlVariablePrompts.GetVariableValues(), (txtPromotionDate.Value + txtPromotionTime.TimeFromMidnight).Value.ToUniversalTime());

                    // Only the "now" path wakes the dispatcher and opens the live execution view;
                    // "later" returns to the build overview.
                    if (ddlOptions.SelectedValue == "now")
                    {
                        // need to call the dispatcher to actually kick off the execution.
                        BuildMasterServiceMessenger.RunExecuter("Execution Dispatcher");
                        this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(executionId));
                    }
                    else
                    {
                        this.CloseModalWindow(BuildOverviewPage.BuildUrl(promotion.Application_Id, promotion.Build_Id));
                    }
                }
            };

            // Needs a rendered ID so the document-ready script can find and toggle it.
            var ctlDateContainer = new Div(
                new SlimFormField("Date:", txtPromotionDate),
                new SlimFormField("Time:", txtPromotionTime)
            ) { IsIdRequired = true };

            this.HeadContent.Add(
                new RenderJQueryDocReadyDelegator(w =>
                {
                    // Client-side toggle: t() runs once on load and again on each dropdown change,
                    // showing the date container only while "later" is selected.
                    w.Write("var s = $('#" + ddlOptions.ID + "'), c = $('#" + ctlDateContainer.ID + "');");
                    w.Write("function t(){if (s.val()=='later') c.show(); else c.hide();}");
                    w.Write("t();s.change(t);");
                })
            );

            // The rejected-build notice is always added but only rendered when the build's status
            // name is exactly "Rejected".
            this.MainContent.Add(
                new InfoBox(InfoBoxType.Warning, "NOTE: build " + promotion.Build_Number + " has been rejected; you can still deploy to the stage.") { Visible = promotion.BuildStatus_Name == "Rejected" },
                new SlimFormField("Stage:", promotion.PipelineStage_Name),
                new SlimFormField("Schedule options:", ddlOptions),
                ctlDateContainer,
                ctlVariablePrompts,
                new ActionButtonContainer(
                    btnSchedule,
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// The deploy permission check for this page runs in CreateChildControls through
        /// CanPerformDeploy.
        /// </summary>
        void Web.Security.IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
