/*
 * Edits the automated checks on a pipeline stage's gate: the unit test requirement, the issue
 * status rules and the variable requirements. The form is filled from the stage's current
 * AutomatedChecks. On save, a new AutomatedChecks object replaces the old one and the working
 * pipeline is stored. The issues choice is encoded as "0", "1" or "2", which maps onto the Closed
 * flag and the Statuses list. Client script shows the status text box only for option "2". A side
 * button opens the custom requirements page for the same stage.
 */
using System;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using DIV = Privobex.Web.Controls.SimpleHtml.Div;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines
{
    [ModalPage(MinimumWidth = 650, MinimumHeight = 450)]
    [CanonicalUrl("/pipelines/edit-automated-checks")]
    [PageTitle("Edit Automated Checks")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManagePipelines)]
    internal sealed class EditAutomatedChecksPage : PipelineEditorPage
    {
        /// <summary>
        /// Carries the pipeline id for the base page and the name of the stage whose gate is
        /// edited.
        /// </summary>
        public static string BuildUrl(RaftItemId pipelineId, string stageName)
        {
            return HttpArgumentProvider.BuildUrl<EditAutomatedChecksPage>(
                Arg(nameof(PipelineId), pipelineId),
                Arg(nameof(StageName), stageName)
            );
        }
        [QueryStringArgument]
        public string StageName { get; set; }

        protected override void CreateChildControls()
        {
            // Closes the modal when the working pipeline or the named stage is missing, before any
            // gate is read.
            var stage = this.WorkingPipeline?.Stages.TryGetStage(this.StageName);
            if (stage == null)
            {
                this.CloseModalWindow();
                return;
            }

            var ac = stage.Gate.AutomatedChecks;

            // Option values are the enum member names, so the Enum.Parse in the save handler maps
            // the selection back to UnitTestRequirements.
            var ddlTests = new SelectList(
                new SelectListItem("Unit tests not required to enter this stage", UnitTestRequirements.None.ToString()),
                new SelectListItem("All unit tests must strictly pass to enter this stage", UnitTestRequirements.Strict.ToString()),
                new SelectListItem("No unit tests must fail (allows inconclusive)", UnitTestRequirements.NonFailing.ToString())
            );
            ddlTests.SelectedValue = ac.Tests.ToString();

            var ddlIssues = new SelectList(
                new SelectListItem("No issue status restrictions to enter this stage", "0"),
                new SelectListItem("All issues must be closed to enter this stage", "1"),
                new SelectListItem("All open issues must be in one of the following statuses...", "2")
            );
            // A non-empty status list wins over Closed, so a gate with both set shows option "2".
            // When neither applies, SelectedValue is left as the list's default.
            if (ac.Issues.Statuses.Count > 0)
                ddlIssues.SelectedValue = "2";
            else if (ac.Issues.Closed)
                ddlIssues.SelectedValue = "1";

            // Statuses are joined one per line, the same form the save handler splits back apart.
            var txtIssueStatuses = new AhTextArea { Rows = 5, Value = string.Join(Environment.NewLine, ac.Issues.Statuses) };
            var txtVariables = new AhTextArea { Rows = 6, Value = ac.Variables };

            var btnSave = new PostBackButtonLink
            {
                InnerText = "Save",
                Click = () =>
                {
                    // Fetches the stage again by name from the working pipeline at click time,
                    // instead of reusing the stage from render.
                    var currentStage = this.WorkingPipeline.Stages.TryGetStage(this.StageName);
                    // The status text is split on both '\r' and '\n' with empty entries dropped,
                    // so "Open\r\n\r\nReview" is saved as ["Open", "Review"].
                    var gate = currentStage.Gate;

                    // Statuses are saved only when option 2 is chosen, so text left in the hidden box
                    // under options 0 or 1 is not kept.
                    gate.AutomatedChecks = new AutomatedChecks
                    {
                        Issues = new BuildMaster.Pipelines.Issues
                        {
                            Closed = ddlIssues.SelectedValue == "1",
                            Statuses = ddlIssues.SelectedValue == "2"
                                ? txtIssueStatuses.Value.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                                : new string[0]
                        },
                        Tests = (UnitTestRequirements)Enum.Parse(typeof(UnitTestRequirements), ddlTests.SelectedValue),
                        Variables = txtVariables.Value
                    };

                    // Stores the changed working pipeline and closes the modal.
                    this.SaveWorkingPipelineAndClose();
                }
            };

            // The jQuery snippet binds a change handler to the issues list and then fires it once
            // with .change(), so on first load the status box's visibility matches the option
            // already selected.
            MainContent.Add(
                new SlimFormField("Tests:", ddlTests),
                new SlimFormField("Issues:", ddlIssues,
                    new DIV (
                        new LiteralHtml("<br/>Enter issue statuses separated by newlines:<br/>"),
                        txtIssueStatuses
                    ){ Class = "statuses" },
                    new RenderJQueryDocReadyDelegator(w => w.Write($"$('#{ddlIssues.ID}').change(function(){{ if ($(this).val() == '2') {{ $('.statuses').show() }} else {{ $('.statuses').hide() }} }}).change()"))
                ),
                new SlimFormField("Variables:", txtVariables)
                {
                    HelpText = new LiteralHtml("Variable requirements should be entered as key/value pairs separated by newlines, for example:<br/><br/><pre>$Branch=master\r\n$OterVar=other value</pre>")
                },
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(new ButtonLink(SelectPromotionRequirementPage.BuildUrl(this.PipelineId, stage.Name), "Custom Requirements") { Class="button solid grey"}),
                    btnSave,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
