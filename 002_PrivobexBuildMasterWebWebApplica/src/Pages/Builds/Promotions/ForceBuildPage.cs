/*
 * Renders a modal that lets a user force a build's promotion into a pipeline stage when normal
 * deployment there is blocked. CreateChildControls loads the build from the query-string id and
 * checks force permission before building any controls. It then lays out a comments box, variable
 * prompts, a "deploy immediately" checkbox and the force button. The button's async handler
 * promotes first and then either deploys and opens the execution view, or returns to the build
 * overview.
 */
using System;
using Privobex.BuildMaster;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Web.WebApplication.Controls.Variables;
using Privobex.BuildMaster.Web.Security;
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
    [PageTitle("Force Build Promotion")]
    [CanonicalUrl("/builds/promote/force")]
    internal sealed class ForceBuildPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        [QueryStringArgument]
        public int BuildId { get; set; }
        [QueryStringArgument]
        public string StageName { get; set; }

        /// <summary>
        /// Produces this page's URL with BuildId and StageName as query-string arguments;
        /// PromoteBuildPage uses it for its "force" link.
        /// </summary>
        public static string BuildUrl(int buildId, string pipelineStage) => HttpArgumentProvider.BuildUrl<ForceBuildPage>(Arg(nameof(BuildId), buildId), Arg(nameof(StageName), pipelineStage));

        protected override void CreateChildControls()
        {
            var build = new BuildModel(this.BuildId, null);
            // The permission check throws SecuredTaskDeniedException for PromoteBuild with the
            // current user's name, so an unauthorized request gets no form at all.
            if (!build.CanPerformForce(this.StageName))
                throw new SecuredTaskDeniedException(BuildMasterSecuredTask.PromoteBuild, UserContext.Current.UserInfo.Name);

            var txtComments = new AhTextInput { Placeholder = "None" };
            var ctlVariablePrompts = VariablePrompts.ForPromotion(build, this.StageName);
            var chkDeploy = new AhCheckboxInput { LabelText = "Deploy immediately", Checked = true };
            var btnForce = new PostBackButtonLink
            {
                InnerText = "Force Promotion",
                ClickAsync = async () =>
                {
                    // The third argument is true here, while PromoteBuildPage passes false for an
                    // ordinary promotion; an empty comment box is sent as null rather than "".
                    int promotionId = await build.PromoteBuildAsync(this.StageName, txtComments.Value.NullIf(string.Empty), true);
                    if (chkDeploy.Checked)
                    {
                        // Deploying needs the id returned by the promotion above, so these two
                        // awaits must stay in this order; the values entered in the variable
                        // prompts are passed along.
                        int executionId = await build.DeployBuildAsync(promotionId, ctlVariablePrompts.GetVariableValues(), null);
                        // After the execution is created, the service is asked to run the
                        // promotion requirement verifier.
                        BuildMasterServiceMessenger.RunPromotionRequirementVerifierExecuter(build.Build.Build_Id);
                        this.CloseModalWindow(Executions.ExecutionInProgressPage.BuildUrl(executionId));
                    }
                    else
                    {
                        this.CloseModalWindow(BuildOverviewPage.BuildUrl(build.Build));
                    }
                }
            };

            this.MainContent.Add(
                InfoBox.Warning(
                    new H2("Force Promotion to " + StageName),
                    "Deployment is currently blocked, but you can force a promotion, which will allow a deployment at any time."
                ),
                new SlimFormField("Force comments:", txtComments),
                new SlimFormField("Force options:", chkDeploy),
                ctlVariablePrompts,
                new ActionButtonContainer(btnForce, new CloseModalButtonLink())
            );
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
