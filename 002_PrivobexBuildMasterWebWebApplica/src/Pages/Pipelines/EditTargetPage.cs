/*
 * Builds a modal form that adds a deployment target to a named pipeline stage, or replaces one,
 * chosen by the optional Index query argument. The form fields are pre-filled from the existing
 * target and offer autocomplete for plans, environments, servers and server roles. On Save, a new
 * PipelineStageTarget is built from the fields and placed at Index or appended. It is then moved
 * if a sequence position was picked, and the working pipeline is saved and closed. A small jQuery
 * script shows the servers box or the roles box depending on the chosen server context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.ExecutionEngine.Executer;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines
{
    [CanonicalUrl("/pipelines/add-target")]
    [ModalPage(MinimumWidth = 650, MinimumHeight = 450)]
    [PageTitle("Create Pipeline Stage Target")]
    [SecuredTaskRequired(
        BuildMasterSecuredTask.EditDeploymentPipelines |
        BuildMasterSecuredTask.ApproveDeployments |
        BuildMasterSecuredTask.ManageApplications
    )]
    internal sealed class EditTargetPage : PipelineEditorPage
    {
        public static string BuildUrl(RaftItemId pipelineId, string stageName, int? index = null) => HttpArgumentProvider.BuildUrl<EditTargetPage>(
            Arg("PipelineId", pipelineId),
            Arg("Stage", stageName),
            Arg("Index", index)
        );

        /// <summary>
        /// Names the stage whose Targets list is edited. Unlike Index, it is a required argument.
        /// </summary>
        [QueryStringArgument]
        public string Stage { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? Index { get; set; }

        protected override void CreateChildControls()
        {
            if (this.WorkingPipeline == null)
            {
                this.CloseModalWindow();
                return;
            }

            var stage = this.WorkingPipeline.Stages.TryGetStage(this.Stage);

            // An Index value means editing the target at that position. Without one the page
            // creates a new target.
            var target = this.Index.HasValue ? stage.Targets[this.Index.Value] : null;

            var txtPlan = new AhTextInput
            {
                Required = true,
                Value = target?.PlanName,
                GetAutoCompleteValues = (val, ctx) => this.GetAllPlansAsync(),
            };

            // Option values are enum member names, so Enum.Parse in the Save action can turn them
            // back into DefaultTargetServerContext.
            var ddlServerTargets = new SelectList(
                new SelectListItem("No default server context", DefaultTargetServerContext.None.ToString()),
                new SelectListItem("All servers in target environment", DefaultTargetServerContext.Environment.ToString()),
                new SelectListItem("Specific servers...", DefaultTargetServerContext.Servers.ToString()),
                new SelectListItem("Specific server roles...", DefaultTargetServerContext.ServerRoles.ToString()),
                new SelectListItem("Server Pool", DefaultTargetServerContext.Pool.ToString())
            )
            {
                // A fixed ID lets the document-ready script below find this list as
                // '#ddlServerTargets'.
                ID = "ddlServerTargets",
                SelectedValue = target?.DefaultServerContext.ToString()
            };


            var txtEnvironment = new AhTextInput
            {
                Value = target?.EnvironmentName,
                Placeholder = "None",
                AutoCompleteValues = from e in DB.Environments_GetEnvironments()
                                     select e.Environment_Name
            };

            // Options read like "0 - Test (Deploy)" with the target's index as value, and the
            // edited target is preselected.
            var ddlSequence = new SelectList(
                stage.Targets.Select((t, i) => new SelectListItem(string.Format("{0} - {1} ({2})", i, t.EnvironmentName, t.PlanName), i.ToString(), i == this.Index))
            );

            // The empty value parses to null on save, so a new target keeps its appended place at
            // the end.
            if (target == null)
                ddlSequence.Items.Add(new SelectListItem("Final target", "", true));

            // All known server names are offered, and the target's current names are preselected.
            // AllowTagCreation also accepts names not in the list.
            var txtServers = new TagTextBox(DB.Servers_GetServers(false).Select(s => s.Server_Name), target?.ServerNames)
            {
                AllowTagCreation = true
            };

            var txtServerRoles = new TagTextBox(DB.ServerRoles_GetServerRoles().Select(r => r.ServerRole_Name), target?.ServerRoleNames)
            {
                AllowTagCreation = true
            };

            var btnSave = new PostBackButtonLink(
                "Save",
                action: () =>
                {

                    // Enum.Parse throws if the posted value is not a member name.
                    var ctx = (DefaultTargetServerContext)Enum.Parse(typeof(DefaultTargetServerContext), ddlServerTargets.SelectedValue);
                    var newTarget = new PipelineStageTarget
                    {
                        PlanName = txtPlan.Value.StartsWith("Global::") ? txtPlan.Value.Substring("Global::".Length) : txtPlan.Value,
                        EnvironmentName = txtEnvironment.Value,
                        ServerNames = ctx == DefaultTargetServerContext.Servers ? txtServers.SelectedTags.ToList() : null,
                        ServerRoleNames = (ctx == DefaultTargetServerContext.ServerRoles || ctx == DefaultTargetServerContext.Pool) ? txtServerRoles.SelectedTags.ToList() : null,
                        DefaultServerContext = ctx
                    };

                    if (this.Index.HasValue)
                    {
                        // The old target object is swapped out for the new one rather than updated
                        // in place.
                        stage.Targets[this.Index.Value] = newTarget;
                    }
                    else
                    {
                        stage.Targets.Add(newTarget);
                    }

                    // Any numeric choice triggers ResequenceTarget, even when it equals the
                    // current index. For example, editing index 2 and picking "0" moves the new
                    // target to the front.
                    var newIndex = AH.ParseInt(ddlSequence.SelectedValue);
                    if (newIndex.HasValue)
                    {
                        this.WorkingPipeline.ResequenceTarget(stage, newTarget, newIndex.Value);
                    }

                    this.SaveWorkingPipelineAndClose();
                }
            );

            this.MainContent.Add(
                new SlimFormField("Script:", txtPlan),
                new SlimFormField("Environment:", txtEnvironment),
                new SlimFormField("Stage sequence:", ddlSequence)
                {
                    HelpText = "Changing this value will affect the order in which the targets are deployed.",
                    Visible = (stage.Targets.Count > 0 && stage.TargetExecutionMode == TargetExecutionMode.Sequential)
                },
                new SlimFormField(
                    "Servers:",
                    new Div(ddlServerTargets),
                    new Div(txtServers) { ID = "servers-container" }
                ),
                new Div(new SlimFormField("Server roles:", txtServerRoles)) { ID = "roles-container" },
                new RenderJQueryDocReadyDelegator(w => w.Write(string.Format(
                    @"$('#{0}').change(function() {{
    var c = $('#servers-container');
    var r = $('#roles-container');
    if($(this).val() == '{1}')
        c.show();
    else
        c.hide();

    if($(this).val() == '{2}' || $(this).val() == '{3}')
        r.show();
    else
        r.hide();
}}).change();", ddlServerTargets.ID, DefaultTargetServerContext.Servers, DefaultTargetServerContext.ServerRoles, DefaultTargetServerContext.Pool))),
                new ActionButtonContainer(
                    btnSave,
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Loads every execution plan item in the pipeline application's context. The using block
        /// disposes the source after the list is materialised.
        /// </summary>
        private async Task<IEnumerable<string>> GetAllPlansAsync()
        {
            using (var source = new RaftItemSource(false))
            {
                var allRafts = await source.GetAllItemsForContextAsync(this.PipelineId.ApplicationId, RaftItemType.ExecutionPlan);

                return allRafts.Select(i => i.RaftItemId.ToAppRelativeId(this.PipelineId.ApplicationId)).ToList();
            }
        }
    }
}
