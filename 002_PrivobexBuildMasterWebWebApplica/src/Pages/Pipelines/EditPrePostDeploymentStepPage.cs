/*
 * Builds a modal form that creates or edits one pre- or post-deployment step on a stage of the
 * working pipeline. GetStep parses the existing script at Index, if there is one, into a
 * PrePostScript. The concrete type of that script chooses which of four input sections is selected
 * and prefills its fields. All four sections are rendered, and client-side script shows only the
 * one picked in the drop-down. On save, a new step is built from the selected section's inputs and
 * converted to its pre or post form. It then replaces the entry at Index or is appended, before
 * the working pipeline is saved and the modal closes.
 */
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Users;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines
{
    [ModalPage(MinimumWidth = 650, MinimumHeight = 450)]
    [CanonicalUrl("/pipelines/stage-tep")]
    [SecuredTaskRequired(BuildMasterSecuredTask.EditPipelines)]
    internal sealed class EditPrePostDeploymentStepPage : PipelineEditorPage
    {
        /// <summary>
        /// pre chooses between the stage's pre and post lists, and a null index means the saved
        /// step is appended rather than replacing an entry.
        /// </summary>
        public static string BuildUrl(RaftItemId pipelineId, string stageName, bool pre, int? index = null)
        {
            return HttpArgumentProvider.BuildUrl<EditPrePostDeploymentStepPage>(
                Arg(nameof(PipelineId), pipelineId),
                Arg(nameof(Stage), stageName),
                Arg(nameof(Pre), pre),
                Arg(nameof(Index), index)
            );
        }

        [QueryStringArgument]
        public string Stage { get; set; }
        [QueryStringArgument]
        public bool Pre { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? Index { get; set; }

        protected override void CreateChildControls()
        {
            if (this.WorkingPipeline == null)
            {
                this.CloseModalWindow();
                return;
            }

            this.Title = (this.Index == null ? "Create " : "Edit ") + (this.Pre ? "Pre" : "Post") + "-Deployment Step";

            var stage = this.WorkingPipeline.Stages.TryGetStage(this.Stage);

            // runOnFail is null in create mode and for every pre step, so the checkbox falls back
            // to unchecked.
            var (step, runOnFail) = GetStep(stage, this.Pre, this.Index);


            // Each item's value doubles as the ID of a section Div below. The page script shows
            // the element whose ID equals the selected value, so these strings must match those
            // IDs and the comparisons in the save handler.
            var ddlAction = new SelectList(
                new SelectListItem("Send an email...", "divEmail"),
                new SelectListItem("Set stage variable...", "divVariable"),
                new SelectListItem("Execute PowerShell...", "divPowerShell"),
                new SelectListItem("Execute custom OtterScript...", "divOtterScript")
            )
            {
                IsIdRequired = true,
                ID = "ddlAction",
                SelectedValue = step is SetVariableStep
                    ? "divVariable"
                    : step is PsExecStep
                        ? "divPowerShell"
                        : step is CustomOtterScriptStep
                            ? "divOtterScript"
                            : "divEmail"
            };

            // Each input is prefilled through an as-cast, so fields that don't belong to the
            // loaded step's type get null and start empty.
            var txtVariableName = new AhTextInput
            {
                Value = (step as SetVariableStep)?.Name
            };
            var txtVariableValue = new AhTextInput
            {
                Value = (step as SetVariableStep)?.Value
            };
            var txtTo = new AhTextInput
            {
                Value = (step as SendEmailStep)?.To
            };
            var txtSubject = new AhTextInput
            {
                Value = (step as SendEmailStep)?.Subject
            };
            var txtBody = new AhTextArea
            {
                Value = (step as SendEmailStep)?.Body,
                Rows = 5
            };
            var txtPowerShell = new SimpleCodeEditor
            {
                ID = "txtPowerShell",
                Mode = "powershell",
                Width = 400,
                Height = 400,
                ShowLineNumbers = true,
                Text = (step as PsExecStep)?.PsScript,
                DarkMode = UserConfig.DarkMode
            };
            var txtOtterScript = new AhTextArea
            {
                ID = "txtOtterScript",
                Rows = 10,
                Value = (step as CustomOtterScriptStep)?.OtterScript
            };
            var chkRunOnFailure = new AhCheckboxInput
            {
                LabelText = "Run on failure",
                Checked = runOnFail ?? false

            };

            var btnSave = new PostBackButtonLink(
                "Save",
                () =>
                {
                    PrePostScript step2;
                    // Only the selected section's inputs are read; values typed into hidden
                    // sections are discarded. Any value other than the first three falls through
                    // to the OtterScript step.
                    if (ddlAction.SelectedValue == "divEmail")
                        step2 = new SendEmailStep(txtTo.Value, txtSubject.Value, txtBody.Value);
                    else if (ddlAction.SelectedValue == "divVariable")
                        step2 = new SetVariableStep(txtVariableName.Value, txtVariableValue.Value);
                    else if (ddlAction.SelectedValue == "divPowerShell")
                        step2 = new PsExecStep(txtPowerShell.Text);
                    else
                        step2 = new CustomOtterScriptStep(txtOtterScript.Value);

                    if (this.Pre)
                    {
                        // Pre steps are stored as plain strings without a run-on-failure flag, so
                        // the checkbox is ignored for them.
                        string preStep = step2.ToPreDeploymentStep();
                        // An Index replaces the existing entry in place and keeps the step order;
                        // otherwise the step goes to the end of the list.
                        if (this.Index != null)
                            stage.PreDeploymentSteps[this.Index.Value] = preStep;
                        else
                            stage.PreDeploymentSteps.Add(preStep);
                    }
                    else
                    {
                        // Post steps carry the checkbox value, which is only visible when Pre is
                        // false.
                        var postStep = step2.ToPostDeploymentStep(chkRunOnFailure.Checked);
                        if (this.Index != null)
                            stage.PostDeploymentSteps[this.Index.Value] = postStep;
                        else
                            stage.PostDeploymentSteps.Add(postStep);
                    }
                    this.SaveWorkingPipelineAndClose();
                }
            );

            // Every section shares the "section" class. The script hides them all, then shows the
            // one matching the drop-down. Its trailing .change() runs the handler once on load, so
            // the section for the loaded step is visible before any user input.
            this.MainContent.Add(
                 new SlimFormField("Action:", ddlAction),
                 new Div(
                     new SlimFormField("To:", txtTo),
                     new SlimFormField("Subject:", txtSubject),
                     new SlimFormField("Body:", txtBody)
                 )
                 {
                     ID = "divEmail",
                     Class = "section"
                 },
                 new Div(
                     new SlimFormField("Name:", txtVariableName),
                     new SlimFormField("Value:", txtVariableValue)
                 )
                 {
                     ID = "divVariable",
                     Class = "section"
                 },
                 new Div(
                     new SlimFormField("Script:", txtPowerShell)
                 )
                 {
                     ID = "divPowerShell",
                     Class = "section"
                 },
                  new Div(
                     new SlimFormField("Script:", txtOtterScript)
                 )
                 {
                     ID = "divOtterScript",
                     Class = "section"
                 },
                new RenderJQueryDocReadyDelegator(w => w.Write(@"
$('#ddlAction').change(function(){
    
    var val = $(this).val();
    $('.section').hide();
    $('#' + val).show();

    // resize the ace editor if it's been shown
    editor.resize();

}).change();
"
                )),
                new SlimFormField("Options:", chkRunOnFailure)
                {
                    HelpText = "When checked, this post-deployment step will only be run if the execution has an error status, or if the pre-deployment steps failed.",
                    Visible = !this.Pre
                },
                new ActionButtonContainer(
                    btnSave,
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Returns (null, null) when no index is given. A pre step yields a null flag because the
        /// pre list holds bare script strings. A post step parses its Script and also returns its
        /// RunOnFail flag.
        /// </summary>
        private static (PrePostScript step, bool? runOnFail) GetStep(PipelineStage stage, bool pre, int? index = null)
        {
            if (index == null)
                return (null, null);

            if (pre)
                return (PrePostScript.Parse(stage.PreDeploymentSteps[index.Value]), null);
            else
            {
                var step = stage.PostDeploymentSteps[index.Value];
                return (PrePostScript.Parse(step.Script), step.RunOnFail);
            }
        }
    }
}
