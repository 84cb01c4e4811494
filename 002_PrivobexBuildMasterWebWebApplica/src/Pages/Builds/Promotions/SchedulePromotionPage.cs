/*
 * Shows a modal form that schedules a build's promotion into a named stage, or promotes it without
 * deploying. CreateChildControls throws if the user cannot deploy to the stage. It then asks
 * CanPromote, and that result decides the dropdown choices, the banner and what the button does.
 * Scheduling writes a promotion row with a UTC time, comments and prompted variables as XML; the
 * "never" option calls PromoteBuildAsync instead.
 */
using System;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Web.WebApplication.Controls.Variables;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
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
    [ModalPage]
    [PageTitle("Schedule Build Promotion")]
    [CanonicalUrl("/builds/promote/schedule")]
    internal sealed class SchedulePromotionPage : BuildMasterSimplePage, Web.Security.IPrivilegesValidator
    {
        /// <summary>
        /// Build id and target stage name both arrive as query-string arguments built by BuildUrl.
        /// </summary>
        [QueryStringArgument]
        public int BuildId { get; set; }
        [QueryStringArgument]
        public string StageName { get; set; }

        public static string BuildUrl(int buildId, string pipelineStage) => HttpArgumentProvider.BuildUrl<SchedulePromotionPage>(Arg(nameof(BuildId), buildId), Arg(nameof(StageName), pipelineStage));

        protected override void CreateChildControls()
        {
            var build = new BuildModel(this.BuildId);
            // Same deploy-permission gate as the execution page; the exception carries the current
            // user's name.
            if (!build.CanPerformDeploy(StageName))
                throw new SecuredTaskDeniedException(BuildMasterSecuredTask.ScheduleDeployPipelineStage, ((IUserDirectoryPrincipal)UserContext.Current.UserInfo).Name);

            var canPromote = build.CanPromote(this.StageName, out var error);

            var ddlOptions = new SelectList { IsIdRequired = true };
            // Promotable builds get "later" (default) or "never". Blocked builds get "now"
            // (default) or "later", and each of these choices waits for approvals to be met.
            if (canPromote)
            {
                ddlOptions.Items.Add(new SelectListItem("Deploy at a specific time...", "later", true));
                ddlOptions.Items.Add(new SelectListItem("Do not deploy (advance to next stage only)", "never"));
            }
            else
            {
                ddlOptions.Items.Add(new SelectListItem("Immediately when all approval requirements are met", "now", true));
                ddlOptions.Items.Add(new SelectListItem("Once all approval requirements are met and the specified date and time have passed...", "later"));
            }

            var txtPromotionDate = new AhDateInput { Value = DateTime.Now };
            var txtPromotionTime = new TimePicker { TimeFromMidnight = DateTime.Now.TimeOfDay };

            var txtComments = new AhTextInput { Placeholder = "None" };

            var ctlVariablePrompts = VariablePrompts.ForPromotion(build, this.StageName);

            var btnSchedule = new PostBackButtonLink
            {
                InnerText = "Schedule Promotion",
                ClickAsync = async () =>
                {
                    // "never" is only offered when canPromote is true; this check keeps the
                    // promote-only path to that case.
                    if (canPromote && ddlOptions.SelectedValue == "never")
                    {
                        // Empty comments are passed as null; nothing is scheduled for deployment
                        // on this path.
                        await build.PromoteBuildAsync(this.StageName, txtComments.Value.NullIf(string.Empty), false);
                    }
                    else
                    {
                        // Defaults to the current UTC time, which ToUniversalTime below leaves
                        // unchanged. The "later" choice replaces it with the local date plus time
                        // of day.
                        var dt = DateTime.UtcNow;

                        if (ddlOptions.SelectedValue == "later")
                            dt = (txtPromotionDate.Value + txtPromotionTime.TimeFromMidnight).Value;

                        // Comments are trimmed, and whitespace-only becomes null; prompted
                        // variable values are stored as XML with the schedule.
                        DB.Promotions_SchedulePromotion(this.BuildId, this.StageName, dt.ToUniversalTime(), txtComments.Value.Trim().NullIf(string.Empty), ctlVariablePrompts.GetVariablesXml());
                    }

                    // Closes without a redirect URL, unlike the execution page.
                    this.CloseModalWindow();
                }
            };

            var ctlDateContainer = new Div(
                new SlimFormField("Date:", txtPromotionDate),
                new SlimFormField("Time:", txtPromotionTime)
            ) { IsIdRequired = true };

            this.HeadContent.Add(
                new RenderJQueryDocReadyDelegator(w =>
                {
                    // Same show/hide script: the date container is visible only while "later" is
                    // selected, and it is evaluated once at load.
                    w.Write("var s = $('#" + ddlOptions.ID + "'), c = $('#" + ctlDateContainer.ID + "');");
                    w.Write("function t(){if (s.val()=='later') c.show(); else c.hide();}");
                    w.Write("t();s.change(t);");
                })
            );

            // The banner reflects canPromote: success when ready, otherwise a warning that the
            // deployment can still be scheduled.
            this.MainContent.Add(
                canPromote
                    ? InfoBox.Success(new H2("Ready for deployment to " + this.StageName))
                    : InfoBox.Warning(
                        new H2("Deployment to " + this.StageName + " is blocked"),
                        "However, you can schedule a deployment to occur as soon as all requirements are met."
                    ),
                new SlimFormField("Schedule options:", ddlOptions),
                ctlDateContainer,
                new SlimFormField("Comments:", txtComments),
                ctlVariablePrompts,
                new ActionButtonContainer(
                    btnSchedule,
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Access is enforced in CreateChildControls through CanPerformDeploy, before any controls
        /// are built.
        /// </summary>
        void Web.Security.IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
