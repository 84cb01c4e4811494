/*
 * Renders a modal that marks an unfinished promotion as completed, so deployments can continue to
 * the next pipeline stage. It loads the promotion by query-string id, checks force permission on
 * its build and stage, and closes itself when an override does not apply. The form itself holds
 * only an optional reason and an override button.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Pipelines;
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
    [ModalPage(Height = 480, Width = 640)]
    [PageTitle("Override Promotion Status")]
    [CanonicalUrl("/builds/promote/override")]
    internal sealed class OverrideStatusPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        [QueryStringArgument]
        public int PromotionId { get; set; }

        public static string BuildUrl(int promotionId) => HttpArgumentProvider.BuildUrl<OverrideStatusPage>(Arg(nameof(PromotionId), promotionId));

        protected override void CreateChildControls()
        {
            var promotion = DB.Builds_GetPromotion(this.PromotionId);
            var buildModel = new BuildModel(promotion.Build_Id, null);
            // The permission check mirrors ForceBuildPage: the same CanPerformForce test, and the
            // same exception when it fails.
            if (!buildModel.CanPerformForce(promotion.PipelineStage_Name))
                throw new SecuredTaskDeniedException(BuildMasterSecuredTask.PromoteBuild, UserContext.Current.UserInfo.Name);

            var stage = buildModel.Pipeline.TryGetStage(promotion.PipelineStage_Name);

            // The modal closes without rendering in three cases: the promotion's build status is
            // not "Active", the promotion is already "Completed", or the stage is no longer in the
            // build's pipeline.
            if (promotion.BuildStatus_Name != "Active" || promotion.PromotionStatus_Name == "Completed" || stage == null)
            {
                this.CloseModalWindow();
                return;
            }

            var txtOverrideReason = new AhTextInput { Placeholder = "Unspecified", MaxLength = 100 };

            var btnForce = new PostBackButtonLink("Override Deployment as Completed", () =>
            {
                // The promotion is stored as "Completed" with a reason. AH.CoalesceString chooses
                // between the trimmed input and the placeholder "Unspecified", so a blank box is
                // recorded as "Unspecified". CloseModalWindow(true) then closes the modal.
                DB.Builds_CompletePromotion(promotion.Promotion_Id, "Completed", AH.CoalesceString(txtOverrideReason.Value.Trim(), txtOverrideReason.Placeholder));
                this.CloseModalWindow(true);
            })
            {
                Class = "button solid orange"
            };

            this.MainContent.Add(
                InfoBox.Warning(
                    new H2("Override Promotion Status for " + promotion.PipelineStage_Name),
                    "The deployment did not complete because there was not yet a successful execution. Overriding this status will enable deployments to the next pipeline stage."
                ),
                new SlimFormField("Override reason:", txtOverrideReason),
                new ActionButtonContainer(btnForce, new CloseModalButtonLink())
            );
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
