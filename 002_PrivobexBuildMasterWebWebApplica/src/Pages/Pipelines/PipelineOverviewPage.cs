/*
 * Renders the visual editor for a single pipeline and lets users change its working copy through
 * modal editors and AJAX delete handlers. CreateChildControls picks which pipeline to show, then
 * fills a fixed set of container divs: an unsaved-changes banner, details, pipeline variables, a
 * stage timeline and one block per stage. Each edit link or delete button carries a partial render
 * directive naming the divs to redraw after it closes, and each directive includes the
 * unsaved-changes banner so it reflects the latest working copy. The static delete handlers check
 * privileges, load the working pipeline, apply one removal and save the working copy back; within
 * this page only Commit Changes writes the stored item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Extensibility.PromotionRequirements;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Security;
using Privobex.Web.ClientResources;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.Web.PageFree;
using Privobex.BuildMaster.Infrastructure;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines
{
    /// <summary>
    /// Viewing needs the ManagePipelines task; the AJAX delete handlers also check
    /// ManagePipelinesEdit, scoped to the pipeline's application.
    /// </summary>
    [CanonicalUrl("/pipelines/pipeline")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManagePipelines)]
    internal sealed class PipelineOverviewPage : PipelineEditorPage
    {
        /// <summary>
        /// The container divs are created with the page so partial render directives, built while
        /// other sections are being filled, can refer to them before they hold any content; each
        /// Create method fills exactly one of them.
        /// </summary>
        private Div divUnsavedWarning = new Div();
        private Div divPipelineDetails = new Div();
        private Div divPipelineVariables = new Div();
        /// <summary>
        /// Both UpdateStage and UpdateAllStages include this div, so the timeline is redrawn after
        /// any stage-level edit.
        /// </summary>
        private Div divPipelineStagesTimeline = new Div();
        /// <summary>
        /// Holds one block per stage from BuildPipelineStageDiv; only UpdateAllStages and UpdateAll
        /// redraw it as a whole.
        /// </summary>
        private Div divAllPipelineStages = new Div();

        /// <summary>
        /// When no application context is given, the URL is scoped to the pipeline's own
        /// ApplicationId.
        /// </summary>
        public static string BuildUrl(RaftItemId pipelineId, ApplicationId? context) => BuildUrlBase<PipelineOverviewPage>(context ?? pipelineId.ApplicationId, Arg("PipelineId", pipelineId));

        protected override void IncludePageClientResources()
        {
            base.IncludePageClientResources();
            this.IncludeClientResource(PrivobexLibWebCR.inedojq_actionhyperlink);
        }

        /// <summary>
        /// Order matters here: the Create methods must run before their divs are placed in
        /// MainContent, and the unload script reads divUnsavedWarning.ID, so that div must already
        /// exist when the script is built.
        /// </summary>
        protected override void CreateChildControls()
        {
            // A user who cannot manage pipelines has nothing to see for a pipeline that has not
            // been stored yet, so they are sent to the pipeline list instead.
            if (!RaftPipelineInfo.Exists && !CanManage)
            {
                this.Context.Response.RedirectAndCompleteRequest(ListPipelinesPage.BuildUrl(this.ApplicationId, false));
                return;
            }

            // Start from the stored pipeline; managers switch to their working copy below.
            var pipeline = RaftPipelineInfo.Pipeline;
            if (CanManage)
            {
                pipeline = WorkingPipeline;

                // With no working copy to show visually, the manager is redirected to the JSON
                // editor for the same pipeline and no controls are built.
                if (pipeline == null)
                {
                    this.Context.Response.Redirect(PipelineJsonPage.BuildUrl(PipelineId, this.ApplicationId));
                    return;
                }
            }

            // Because ?? binds more loosely than +, the title is the app-relative id when one
            // exists and otherwise the name plus " Pipeline", e.g. "Release Pipeline".
            this.Title = RaftPipelineInfo.ToAppRelativeId(null) ?? pipeline.Name + " Pipeline";

            // These sections all read WorkingPipeline rather than the local pipeline variable.
            this.CreateUnsavedWarning();
            this.CreatePipelineDetails();
            this.CreatePipelineVariables();
            this.CreatePipelineStageTimeline();
            this.CreateAllPipelineStages();

            // The leave-page prompt is skipped when an element named __AhTrigger is on the page or
            // when the warning div lacks data-unsaved; otherwise preventDefault and an empty
            // returnValue make the browser ask before leaving.
            this.HeadContent.Add(new RenderClientScriptDelegator(w => w.WriteLine("window.onbeforeunload = function(e) {" +
            "if (document.getElementsByName('__AhTrigger').length) return;" +
            "var el = document.getElementById('" + divUnsavedWarning.ID + "'); if (!el || !el.getAttribute('data-unsaved')) return;" +
            "e.preventDefault();" +
            "e.returnValue = '';" +
            "};" +
            "")));

            // Layout order: banner, editor tabs with the visual tab selected, unsaved banner, a
            // box shown only for a pipeline not yet stored, then details and variables side by
            // side, the timeline and the stage blocks. In that box, Cancel Create deletes the
            // working file and refreshes, while Create Pipeline goes to the save page.
            this.MainContent.Add(
                CreatePageBanner(this.ApplicationId, this.Title),
                new AhHiddenInput("thousand"),
                new ContentContainer(
                    new UnderlinedTabs(
                        new Tab("Visual Editor", BuildUrl(this.PipelineId, this.ApplicationId), true),
                        new Tab("JSON Editor", PipelineJsonPage.BuildUrl(this.PipelineId, this.ApplicationId))
                    ),
                    this.divUnsavedWarning,
                    new InfoBox(
                        InfoBoxType.Information,
                        new H2("This pipeline hasn't been created yet."),
                        new ActionButtonContainer(
                            new ActionButtonLink { InnerText = "Cancel Create", Class = "button solid grey", ConfirmationMessage = "Are you sure you want to cancel editing? Your working changes will be removed.", ActionHandler = ActionHandlerDirective.Create(DeleteWorkingFile, PipelineId.ToString()), RefreshOnClose = true },
                            new ButtonLink(SavePipelinePage.BuildUrl(PipelineId, this.ApplicationId), "Create Pipeline")
                        )    
                    ) { Visible = !RaftPipelineInfo.Exists },
                    new TwoColumnContainer(this.divPipelineDetails, this.divPipelineVariables),
                    this.divPipelineStagesTimeline,
                    this.divAllPipelineStages
                )
            );
        }

        /// <summary>
        /// Shows the banner when validation reports errors or warnings, or when a stored pipeline's
        /// working copy differs from it.
        /// </summary>
        private void CreateUnsavedWarning()
        {
            var validationResult = WorkingPipeline.ValidatePipeline(PipelineId);
            // For a pipeline not yet stored, changed is false, so the banner here appears only for
            // validation problems; the create box in CreateChildControls covers the rest.
            var changed = RaftPipelineInfo.Exists && WorkingPipelineChanged;

            // Returning leaves the div empty and without data-unsaved, which also turns off the
            // leave-page prompt.
            if (validationResult.ValidNoWarnings && !changed)
            {
                return;
            }

            // The unload script checks this attribute to decide whether to warn before leaving.
            this.divUnsavedWarning.Attributes["data-unsaved"] = "true";
            var commitLink = new ButtonLink(SavePipelinePage.BuildUrl(PipelineId, this.ApplicationId), "Review Changes...") { Class = "button solid green" };
            // Clearing the handler on click lets the user go to the review page without the
            // leave-page prompt.
            commitLink.Attributes.Add("onclick", "window.onbeforeunload = null;");

            // With errors or warnings present, the same link becomes an orange Force Save, because
            // the direct commit button below is hidden in that case.
            if (!validationResult.ValidNoWarnings)
            {
                commitLink.InnerText = "Force Save...";
                commitLink.Class = "button solid orange";
            }

            // The heading and the error/warning list depend on validity, Commit Changes appears
            // only when there are no errors or warnings, and Undo Changes appears only when a
            // stored pipeline was changed. Undo deletes the working file and redraws every section
            // through UpdateAll.
            this.divUnsavedWarning.Controls.Add(
                new InfoBox(
                    InfoBoxType.Information,
                    new H2(validationResult.ValidNoWarnings ? "There are unsaved changes to this Pipeline." : "There are errors with this Pipeline."),
                    new Ul(
                        validationResult.Errors.Select(e => new Li("[ERROR] ", e)),
                        validationResult.Warnings.Select(e => new Li("[WARN] ", e))
                    ) { Visible = !validationResult.ValidNoWarnings },
                    new ActionButtonContainer(
                        commitLink,
                        new PostBackButtonLink(
                            "Commit Changes",
                            () =>
                            {
                                // Order: write the working copy as JSON to the stored item, then
                                // drop the working file, then clear the pipeline cache so later
                                // reads see the new version.
                                RaftItems.WriteItem(PipelineId, WorkingPipeline.ToJson());
                                PipelineEditorPage.DeleteWorkingFile(PipelineId.ToString());
                                PipelineCache.InvalidateAll();

                                // Redirecting rebuilds the page from the saved state, so the
                                // banner no longer shows changes.
                                this.Context.Response.Redirect(BuildUrl(PipelineId, this.ApplicationId));
                            })
                        {
                            // Hidden whenever validation is not clean, leaving Force Save as the
                            // only way to store such a pipeline.
                            Visible = validationResult.ValidNoWarnings
                        },
                        new ActionButtonLink
                        {
                            InnerText = "Undo Changes",
                            Class = "button solid red",
                            ConfirmationMessage = "Are you sure you want to cancel editing? Changes will be reverted.",
                            ActionHandler = ActionHandlerDirective.Create(DeleteWorkingFile, PipelineId.ToString()),
                            UpdateOnClose = UpdateAll(),
                            Visible = changed
                        }
                    )
                )
            );
        }

        /// <summary>
        /// An empty description shows an italic "none"; a null color still renders the swatch with
        /// the text "none"; Last Modified comes from the stored item, or reads "new pipeline" if
        /// none exists.
        /// </summary>
        private void CreatePipelineDetails()
        {
            var pipeline = WorkingPipeline;
            var editLink = new ModalHyperLink(EditPipelineDetailsPage.BuildUrl(PipelineId), "edit details");
            // After the details modal closes, only the details div and the banner are redrawn.
            editLink.UpdateOnClose = this.Update(this.divPipelineDetails);

            this.divPipelineDetails.Controls.Add(
                new TitledContainer(
                    new TitledContainerHeading("Pipeline Details", editLink),
                    new StyledTable(
                        new StyledTableRow("Name", pipeline.Name),
                        string.IsNullOrEmpty(pipeline.Description) ? new StyledTableRow("Description", new I("none")) : new StyledTableRow("Description", pipeline.Description),
                        new StyledTableRow("Color", new Span { Style = "background-color: " + pipeline.Color + "; color: " + pipeline.Color.GetContrastingTextColor(), Class = "color-box", InnerText = pipeline.Color ?? "none" }),
                        this.RaftPipelineInfo.Exists ? new StyledTableRow("Last Modified", this.RaftPipelineInfo.ModifiedByUser.FormatFriendlyUserActionTime(this.RaftPipelineInfo.LastWriteTime.DateTime)) : new StyledTableRow("Last Modified", new I("new pipeline"))
                    )
                ) );
        }

        /// <summary>
        /// Lists pipeline-level variables in key order from the dictionary; add, edit and delete
        /// controls are visible only to users who can manage.
        /// </summary>
        private void CreatePipelineVariables()
        {
            var addVariableLink = new ModalHyperLink(EditPipelineVariablePage.BuildUrl(this.PipelineId, null, null), "add variable") { Visible = this.CanManage };
            addVariableLink.UpdateOnClose = this.Update(this.divPipelineVariables);

            // Each row holds the edit link, the value or an italic "hidden" for sensitive
            // variables, and a delete button.
            this.divPipelineVariables.Controls.Add(
                new TitledContainer(
                    new TitledContainerHeading("Pipeline Variables", addVariableLink),
                    new StyledTable(
                        this.WorkingPipeline.Variables.Keys.Select(varName => 
                        {

                            // The link text is the display name extracted from the key and value,
                            // not the raw key.
                            var editLink = new ModalHyperLink(EditPipelineVariablePage.BuildUrl(this.PipelineId, varName, null), GetVariableDisplayName(varName)) { Visible = this.CanManage };
                            editLink.UpdateOnClose = this.Update(this.divPipelineVariables);
                            // The delete directive passes a null stage name, which DeleteVariable
                            // treats as a pipeline-level variable.
                            return new StyledTableRow(
                                editLink,
                                this.WorkingPipeline.Variables[varName].Sensitive ? (object)new I("hidden") : (object)new Span(this.WorkingPipeline.Variables[varName].Value),
                                new ActionButtonContainer(
                                    new SmallDeleteActionButton(
                                        ActionHandlerDirective.Create(DeleteVariable,
                                            this.PipelineId.ToString(),
                                            varName,
                                            (string)null),
                                        "Are you sure you want to delete this variable?")
                                    { Visible = this.CanManage, UpdateOnClose = this.Update(this.divPipelineVariables) }
                                )
                            );
                        })
                    ),
                    new Div("There are no variables defined at the pipeline-level.") { Visible = !this.WorkingPipeline.Variables.Any() }
                )
            );
        }

        /// <summary>
        /// Passes the key and its current value to ExtractVariableData and shows the resulting
        /// Name; the key must be present in WorkingPipeline.Variables.
        /// </summary>
        private string GetVariableDisplayName(string key) => Privobex.BuildMaster.Util.Variables.ExtractVariableData(key, WorkingPipeline.Variables[key].Value).Name.ToString();

        /// <summary>
        /// Adding a stage redraws the timeline, all stage blocks and the banner, since a new stage
        /// adds both a timeline item and a block.
        /// </summary>
        private void CreatePipelineStageTimeline()
        {
            var addStageLink = new ModalHyperLink(EditStagePage.BuildUrl(PipelineId, null), "add stage") { Visible = CanManage, UpdateOnClose = UpdateAllStages() };
            this.divPipelineStagesTimeline.Controls.Add(
                new TitledContainer(
                    new TitledContainerHeading("Pipeline Stages", addStageLink),
                    new PipelineTimeline(this.WorkingPipeline)
                )
            );
        }

        /// <summary>
        /// Blocks are added in the order of WorkingPipeline.Stages, matching the timeline order.
        /// </summary>
        private void CreateAllPipelineStages()
        {
            foreach (var stage in this.WorkingPipeline.Stages)
                this.divAllPipelineStages.Controls.Add(this.BuildPipelineStageDiv(stage));
        }

        /// <summary>
        /// Each call creates its own set of section divs, so UpdateStage can redraw one section of
        /// one stage without touching the other stages.
        /// </summary>
        private Element BuildPipelineStageDiv(PipelineStage stage)
        {
            Div divStage = new Div();

            var divLeft = new Div();
            var divRight = new Div();

            var divStageVariables = new Div();
            var divDeploymentWindows = new Div();
            var divAutomatedChecks = new Div();
            var divPreDeploymentSteps = new Div();
            var divDeploymentTargets = new Div();
            var divPostDeploymentSteps = new Div();

            // Turns the automated-check variable text into a list: blank or whitespace text shows
            // a neutral "no requirements" block.
            ISimpleControl parseVars(string v) 
            {
                if (string.IsNullOrWhiteSpace(v))
                    return new InfoBlock("No variable value requirements") { BlockType = InfoBlockType.Normal, Solid = false };

                try
                {
                    // Lines are split on CR or LF with empty entries dropped, then each line is
                    // split at its first '=' only; e.g. "env=prod" shows "env = prod" and "a=b=c"
                    // shows "a = b=c".
                    var varLines = v
                        .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(v2 => v2.Split(new[] { '=' }, 2));

                    return new Ul(
                        varLines.Select(l => new Li(new InfoBlock(l[0] + " = " + l[1]) { BlockType = InfoBlockType.Success, Solid = false }))
                    );
                }
                catch (Exception ex)
                {
                    // On failure a solid error block is shown, with the exception message as its
                    // hover title.
                    return new InfoBlock("Error parsing variable requirements") { BlockType = InfoBlockType.Error, Solid = true, Attributes = { ["title"] = ex.Message } };
                }
            }

            // Editing stage details redraws all stages, because a stage's name or settings can
            // affect the timeline and every block.
            divLeft.Controls.Add(new TitledContainer(
                new TitledContainerHeading("Stage Details", new ModalHyperLink(EditStagePage.BuildUrl(this.PipelineId, stage.Name), "edit") { UpdateOnClose = this.UpdateAllStages() }),
                new StyledTable(
                    new StyledTableRow("Name", stage.Name),
                    string.IsNullOrEmpty(stage.Description) ? new StyledTableRow("Description", new I("none")) : new StyledTableRow("Description", stage.Description),
                    new StyledTableRow("Auto-deploy", stage.AutoPromote ? "Enabled: automatically schedule deployment to the next stage when a build enters this stage" : "Disabled: require manual promotion to the next stage"),
                    new StyledTableRow("Multiple active builds", stage.AllowMultipleActiveBuilds == true ? "Enabled" : "Disabled"),
                    new StyledTableRow("Execution mode", stage.TargetExecutionMode)
                )
            ));

            // User approvals are listed before group approvals; each index i counts within its own
            // list, and the group flag sent to the editor and delete handler chooses which list
            // that index refers to.
            divRight.Controls.Add(new TitledContainer(
                new TitledContainerHeading("Manual Approvals", new ModalHyperLink(EditManualApprovalPage.BuildUrl(this.PipelineId, stage.Name, null, false), "add manual approval") { UpdateOnClose = this.UpdateStage(divRight) }),
                new StyledTable(
                    stage.Gate.UserApprovals.Select((u, i) =>
                        new StyledTableRow(
                            new StyledTableCell(
                                new ModalHyperLink(EditManualApprovalPage.BuildUrl(this.PipelineId, stage.Name, i, false), u.Description)
                            )
                            {
                                Class = "user"
                            },
                            new StyledTableCell(
                                new ActionButtonContainer(
                                    new SmallDeleteActionButton(
                                        ActionHandlerDirective.Create(DeleteManualApproval, this.PipelineId.ToString(), stage.Name, false, i)
                                    )
                                )
                            )
                        )
                    ),
                    stage.Gate.GroupApprovals.Select((g, i) =>
                        new StyledTableRow(
                            new StyledTableCell(
                                new ModalHyperLink(EditManualApprovalPage.BuildUrl(this.PipelineId, stage.Name, i, true), g.Description)
                            )
                            {
                                Class = "group"
                            },
                            new StyledTableCell(
                                new ActionButtonContainer(
                                    new SmallDeleteActionButton(
                                        ActionHandlerDirective.Create(DeleteManualApproval, this.PipelineId.ToString(), stage.Name, true, i)
                                    )
                                )
                            )
                        )
                    )
                ),
                new Div("There are no manual approvals required to enter this stage.") { Visible = !stage.Gate.UserApprovals.Any() && !stage.Gate.GroupApprovals.Any() }
            ) { Class = "manual-approvals" });

            // Same layout as the pipeline-level variables, but each link and delete directive
            // carries stage.Name so the edit lands on this stage.
            divStageVariables.Controls.Add(
                new TitledContainer(
                    new TitledContainerHeading("Pipeline Stage Variables", new ModalHyperLink(EditPipelineVariablePage.BuildUrl(this.PipelineId, null, stage.Name), "add variable") { Visible = this.CanManage, UpdateOnClose = this.UpdateStage(divStageVariables) }),
                    new StyledTable(
                        stage.Variables.Keys.Select(varName =>
                            new StyledTableRow(
                                new ModalHyperLink(EditPipelineVariablePage.BuildUrl(this.PipelineId, varName, stage.Name), GetStageVariableDisplayName(varName)) { Visible = this.CanManage, UpdateOnClose = this.UpdateStage(divStageVariables) },
                                stage.Variables[varName].Sensitive ? (object)new I("hidden") : (object)new Span(stage.Variables[varName].Value),
                                new ActionButtonContainer(
                                    new SmallDeleteActionButton(
                                        ActionHandlerDirective.Create(DeleteVariable,
                                            this.PipelineId.ToString(),
                                            varName,
                                            stage.Name),
                                        "Are you sure you want to delete this variable?")
                                    { Visible = this.CanManage, UpdateOnClose = this.UpdateStage(divStageVariables) }
                                )
                            )
                        )
                    ),
                    new Div("There are no variables defined on this stage.") { Visible = !stage.Variables.Any() }
                )
            );
            // Same lookup as GetVariableDisplayName, but against this stage's variables.
            string GetStageVariableDisplayName(string key) => Privobex.BuildMaster.Util.Variables.ExtractVariableData(key, stage.Variables[key].Value).Name.ToString();

            // Each row has two description elements, a modal link for managers and plain HTML for
            // others, and only one of them is visible; with no windows the stage may be deployed
            // at any time.
            divDeploymentWindows.Controls.Add(new TitledContainer(
                new TitledContainerHeading("Deployment Windows", new ModalHyperLink(EditDeploymentWindowPage.BuildUrl(this.PipelineId, stage.Name, null), "add window") { Visible = this.CanManage, UpdateOnClose = this.UpdateStage(divDeploymentWindows) }),
                new StyledTable(
                    stage.Gate.DeploymentWindows.Select((window, index) => new StyledTableRow(
                        new ModalHyperLink() { Href = EditDeploymentWindowPage.BuildUrl(this.PipelineId, stage.Name, index), InnerHtml = window.GetDescription().ToHtml(), UpdateOnClose = this.UpdateStage(divDeploymentWindows), Visible = this.CanManage },
                        new LiteralHtml(window.GetDescription().ToHtml()) { Visible = !this.CanManage },
                        new ActionButtonContainer(
                            new SmallDeleteActionButton(
                                ActionHandlerDirective.Create(DeleteDeploymentWindow, this.PipelineId.ToString(), stage.Name, index),
                                "Are you sure you want to delete this deployment window?")
                            { Visible = this.CanManage, UpdateOnClose = this.UpdateStage(divDeploymentWindows) }
                        )
                    ))
                ),
                new Div("Deployment to this stage may occur at any time.") { Visible = !stage.Gate.DeploymentWindows.Any() }
            ));

            // Closed issues take priority over a status list; tests are either AllPass, NoneFail
            // or no requirement; variable text goes through parseVars.
            var checks = stage.Gate.AutomatedChecks;

            // Two containers: the fixed automated checks, and the custom requirements, which are
            // shown only when the stage has at least one automatic approval.
            AhControls.Add(divAutomatedChecks.Controls,
                new TitledContainer(
                    new TitledContainerHeading("Automated Checks", new ActionButtonContainer(new ModalHyperLink(EditAutomatedChecksPage.BuildUrl(this.PipelineId, stage.Name), "edit") { Visible = CanManage, UpdateOnClose = UpdateStage(divAutomatedChecks) })),
                    new StyledTable(
                        new StyledTableRow(
                            "Issue Status",
                            !checks.Issues.Closed
                            ? (!checks.Issues.Statuses.Any() ? (ISimpleControl)new InfoBlock("No issue status requirements") { BlockType = InfoBlockType.Normal, Solid = false } : new InfoBlock("All issues must be in status: ", string.Join(", ", checks.Issues.Statuses)) { BlockType = InfoBlockType.Success, Solid = false })
                            : (ISimpleControl)new InfoBlock("All issues must be closed") { BlockType = InfoBlockType.Success, Solid = false }
                        ),
                        new StyledTableRow(
                            "Test Status",
                            checks.Tests == UnitTestRequirements.AllPass ? (ISimpleControl)new InfoBlock("All tests must pass") { BlockType = InfoBlockType.Success, Solid = false }
                            : checks.Tests == UnitTestRequirements.NoneFail ? (ISimpleControl)new InfoBlock("No unit tests must fail") { BlockType = InfoBlockType.Success, Solid = false }
                            : new InfoBlock("No test requirements") { BlockType = InfoBlockType.Normal, Solid = false }
                        ),
                        new StyledTableRow("Variable Values", parseVars(checks.Variables))
                    )
                ),
                new TitledContainer(
                    "Custom Requirements",
                    new StyledTable(
                        stage.Gate.AutomaticApprovals
                        .Select(
                            (a, i) =>
                            new StyledTableRow(
                                new ModalHyperLink(EditPromotionRequirementPage.BuildUrl(this.PipelineId, stage.Name, i), a.GetDescription().ToString()),
                                new StyledTableCell(
                                    new ActionButtonContainer(
                                        new SmallDeleteActionButton(
                                            ActionHandlerDirective.Create(DeletePromotionRequirement, this.PipelineId.ToString(), stage.Name, i)
                                        )
                                        {
                                            // Deleting a requirement redraws this stage's checks
                                            // section, the timeline and the banner.
                                            UpdateOnClose = this.UpdateStage(divAutomatedChecks)
                                        }
                                    )
                                )
                            )
                        )
                    )
                )
                { Visible = stage.Gate.AutomaticApprovals.Any() }
            );

            // Pre-deployment steps are stored as script strings; each row shows a parsed
            // description or an error block.
            divPreDeploymentSteps.Controls.Add(new TitledContainer(
                new TitledContainerHeading("Pre-deployment Steps", new ModalHyperLink(EditPrePostDeploymentStepPage.BuildUrl(this.PipelineId, stage.Name, true, null), "add step") { Visible = CanManage, UpdateOnClose = UpdateStage(divPreDeploymentSteps) }),
                new StyledTable(
                    stage.PreDeploymentSteps.Select((step, index)=> new StyledTableRow(
                        BuildPreDeploymentStepLink(step, index),
                        new ActionButtonContainer(
                            new SmallDeleteActionButton(
                                ActionHandlerDirective.Create(DeletePreDeploymentStep, this.PipelineId.ToString(), stage.Name, index),
                                "Are you sure you want to delete this step?")
                            { Visible = CanManage, UpdateOnClose = UpdateStage(divPreDeploymentSteps) }
                        )
                    ))
                ),
                new Div("No pre-deployment steps.") { Visible = !stage.PreDeploymentSteps.Any() }
            ));

            // A script that fails to parse shows the exception message instead of a link, so one
            // bad step does not stop the page from rendering.
            ISimpleControl BuildPreDeploymentStepLink(string script, int index)
            {
                try
                {
                    // The link opens the step editor for this index as a modal, and closing it
                    // redraws the pre-deployment section.
                    return AhControls.ToModalLink(new A(new LiteralHtml(PrePostScript.Parse(script).GetDescription().ToHtml())) { Href = EditPrePostDeploymentStepPage.BuildUrl(this.PipelineId, stage.Name, true, index) }, this.UpdateStage(divPreDeploymentSteps));
                }
                catch (Exception ex)
                {
                    return InfoBlock.Error(ex.Message);
                }
            }

            // Serial stages number each target from one, e.g. the first target shows "1 "; each
            // target shows its plan link, then " to " and the server text from
            // FormatTargetServers. Edit and delete controls are visible only to managers.
            divDeploymentTargets.Controls.Add(new TitledContainer(
                new TitledContainerHeading("Deployment Targets", new ModalHyperLink(EditTargetPage.BuildUrl(this.PipelineId, stage.Name, null), "add target") { Visible = CanManage, UpdateOnClose = UpdateStage(divDeploymentTargets) }),
                new StyledTable(
                    stage.Targets.Select((target, index) => new StyledTableRow(
                        new StyledTableCell(
                            new Span(target.EnvironmentName) { Class = "button solid grey small", Visible = !string.IsNullOrEmpty(target.EnvironmentName) }
                        ) { Visible = stage.Targets.Any(t => string.IsNullOrEmpty(t.EnvironmentName)) },
                        new StyledTableCell(
                            new Span(index + 1 + " ") { Visible = stage.TargetExecutionMode == TargetExecutionMode.Serial },
                            new OtterScriptHyperlink(target.PlanName, this.PipelineId.ApplicationId),
                            " to ",
                            FormatTargetServers(target)
                        ),
                        new StyledTableCell(
                            new ActionButtonContainer(
                                new ModalHyperLink(EditTargetPage.BuildUrl(this.PipelineId, stage.Name, index), "edit") { UpdateOnClose = UpdateStage(divDeploymentTargets) },
                                " | ",
                                new ActionHyperLink(ActionHandlerDirective.Create(DeleteTarget, this.PipelineId.ToString(), stage.Name, index), "delete") { ConfirmationMessage = "Are you sure you want to delete this stage?", UpdateOnClose = UpdateStage(divDeploymentTargets) }
                            ) { Visible = this.CanManage }
                        )
                    ))
                ),
                new Div("There are no deployment targets for this stage.") { Visible = !stage.Targets.Any() }
            ));

            // Post-deployment steps and event listeners are two tables in one section; a
            // listener's index comes from IndexOf on the list, and the "No post-deployment steps"
            // note appears only when both lists are empty.
            divPostDeploymentSteps.Controls.Add(new TitledContainer(
                new TitledContainerHeading("Post-deployment Steps", new ModalHyperLink(EditPrePostDeploymentStepPage.BuildUrl(this.PipelineId, stage.Name, false, null), "add step") { Visible = CanManage, UpdateOnClose = UpdateStage(divPostDeploymentSteps) }),
                new StyledTable(
                    stage.PostDeploymentSteps.Select((step, index) => new StyledTableRow(
                        BuildPostDeploymentStepLink(step, index),
                        new ActionButtonContainer(
                            new SmallDeleteActionButton(
                                ActionHandlerDirective.Create(DeletePostDeploymentStep, this.PipelineId.ToString(), stage.Name, index),
                                "Are you sure you want to delete this step?")
                            { UpdateOnClose = UpdateStage(divPostDeploymentSteps), Visible = CanManage}
                        )
                    ))
                ),
                new StyledTable(
                    from evtlist in stage.PostDeploymentEventListeners
                    let index = stage.PostDeploymentEventListeners.IndexOf(evtlist)
                    select new StyledTableRow(
                        new ModalHyperLink(new LiteralHtml(evtlist.GetCustomDescription().ToHtml())) { Href = EditPrePostEventListenerPage.BuildUrl(this.PipelineId, stage.Name, index), UpdateOnClose = UpdateStage(divPostDeploymentSteps) },
                        new ActionButtonContainer(
                            new SmallDeleteActionButton(
                                ActionHandlerDirective.Create(DeletePostDeploymentEventListener, this.PipelineId.ToString(), stage.Name, index),
                                "Are you sure you want to delete this event listener?")
                            { UpdateOnClose = UpdateStage(divPostDeploymentSteps), Visible=CanManage }
                        )
                    )
                ),
                new Div("No post-deployment steps.") { Visible = !stage.PostDeploymentSteps.Any() && !stage.PostDeploymentEventListeners.Any() }
            ));

            // Same as BuildPreDeploymentStepLink, but reads step.Script and opens the editor with
            // the post-deployment flag.
            ISimpleControl BuildPostDeploymentStepLink(PipelinePostDeploymentStep step, int index)
            {
                try
                {
                    return AhControls.ToModalLink(new A(new LiteralHtml(PrePostScript.Parse(step.Script).GetDescription().ToHtml())) { Href = EditPrePostDeploymentStepPage.BuildUrl(this.PipelineId, stage.Name, false, index) }, this.UpdateStage(divPostDeploymentSteps));
                }
                catch (Exception ex)
                {
                    return InfoBlock.Error(ex.Message);
                }
            }

            // The left column holds details, approvals, windows and variables; the right holds
            // checks, pre-steps, targets and post-steps.
            divStage.Controls.Add(new TitledContainer(
                stage.Name + " Stage",
                new TwoColumnContainer(
                    new Div(divLeft, divRight, divDeploymentWindows, divStageVariables),
                    new Div(divAutomatedChecks, divPreDeploymentSteps, divDeploymentTargets, divPostDeploymentSteps)
                )
            ) { Class = "pipeline-stage" });

            return divStage;
        }

        /// <summary>
        /// The index is the item's position at render time within the user or group list chosen by
        /// the group flag.
        /// </summary>
        [Privobex.Web.Handlers.AjaxMethod]
        private static void DeleteManualApproval(string id, string stageName, bool group, int index)
        {
            // Only the list matching the flag is changed.
            if (group)
                WorkingStageEditor(id, stageName, s => s.Gate.GroupApprovals.RemoveAt(index));
            else
                WorkingStageEditor(id, stageName, s => s.Gate.UserApprovals.RemoveAt(index));
        }
        /// <summary>
        /// Each of these removes one item by its render-time index from a list on the named stage,
        /// through WorkingStageEditor.
        /// </summary>
        [Privobex.Web.Handlers.AjaxMethod]
        private static void DeletePromotionRequirement(string id, string stageName, int index) => WorkingStageEditor(id, stageName, s => s.Gate.AutomaticApprovals.RemoveAt(index));
        [Privobex.Web.Handlers.AjaxMethod]
        private static void DeleteDeploymentWindow(string id, string stageName, int index) => WorkingStageEditor(id, stageName, s => s.Gate.DeploymentWindows.RemoveAt(index));
        [Privobex.Web.Handlers.AjaxMethod]
        private static void DeletePreDeploymentStep(string id, string stageName, int index) => WorkingStageEditor(id, stageName, s => s.PreDeploymentSteps.RemoveAt(index));
        [Privobex.Web.Handlers.AjaxMethod]
        private static void DeletePostDeploymentStep(string id, string stageName, int index) => WorkingStageEditor(id, stageName, s => s.PostDeploymentSteps.RemoveAt(index));
        [Privobex.Web.Handlers.AjaxMethod]
        private static void DeletePostDeploymentEventListener(string id, string stageName, int index) => WorkingStageEditor(id, stageName, s => s.PostDeploymentEventListeners.RemoveAt(index));
        [Privobex.Web.Handlers.AjaxMethod]
        private static void DeleteTarget(string id, string stageName, int index) => WorkingStageEditor(id, stageName, s => s.Targets.RemoveAt(index));
        /// <summary>
        /// A null, empty or whitespace stage name removes a pipeline-level variable; any other
        /// value removes it from that stage.
        /// </summary>
        [Privobex.Web.Handlers.AjaxMethod]
        private static void DeleteVariable(string id, string variableName, string stageName)
        {
            if (string.IsNullOrWhiteSpace(stageName))
                WorkingPipelineEditor(id, p => p?.Variables.Remove(variableName));
            else
                WorkingStageEditor(id, stageName, s => s.Variables.Remove(variableName));
        }
        /// <summary>
        /// Every edit follows the same steps: parse the id, check the edit privilege for the
        /// pipeline's application, load the working copy, apply the change, save the working copy.
        /// </summary>
        private static void WorkingPipelineEditor(string id, Action<Pipeline> editAction)
        {

            var pid = RaftItemId.Parse(id);
            // The privilege check runs before any load or save, so a user without
            // ManagePipelinesEdit changes nothing.
            UserContext.Current.ValidatePrivileges(new ScopedTask(BuildMasterSecuredTask.ManagePipelinesEdit, pid.ApplicationId));
            var pipeline = GetWorkingPipeline(pid);

            editAction(pipeline);

            // The working copy is saved even when the edit action changes nothing.
            SaveWorkingPipeline(pid, pipeline);
        }
        /// <summary>
        /// Wraps a stage edit in a pipeline edit so the same privilege check and save apply.
        /// </summary>
        private static void WorkingStageEditor(string id, string stageName, Action<PipelineStage> editAction)
        {
            WorkingPipelineEditor(id, (Pipeline pipeline) =>
            {
                // When the pipeline is null or has no stage with that name, the action is skipped.
                var stage = pipeline?.TryGetStage(stageName);
                if (stage != null)
                    editAction(stage);
            });
        }

        /// <summary>
        /// Every partial render adds the unsaved banner to the given divs, so the banner reflects
        /// each edit.
        /// </summary>
        private Privobex.Web.Controls.PartialRenderDirective Update(params Element[] el) => new Privobex.Web.Controls.PartialRenderDirective(el.Concat(new[] { this.divUnsavedWarning }).ToArray());
        /// <summary>
        /// Redraws the timeline, all stage blocks and the banner together.
        /// </summary>
        private Privobex.Web.Controls.PartialRenderDirective UpdateAllStages() => new Privobex.Web.Controls.PartialRenderDirective(this.divPipelineStagesTimeline, this.divAllPipelineStages, this.divUnsavedWarning);
        /// <summary>
        /// Adds the timeline and banner to the given stage divs before passing them to Update.
        /// </summary>
        private Privobex.Web.Controls.PartialRenderDirective UpdateStage(params Element[] el) => Update(el.Concat(new[] { this.divPipelineStagesTimeline, this.divUnsavedWarning }).ToArray());
        /// <summary>
        /// Redraws every section, for actions such as Undo that can change the whole pipeline.
        /// </summary>
        private Privobex.Web.Controls.PartialRenderDirective UpdateAll() => Update(this.divAllPipelineStages, this.divPipelineDetails, this.divPipelineStagesTimeline, this.divPipelineVariables, this.divUnsavedWarning);

        /// <summary>
        /// Adds this page's own stylesheet and script.
        /// </summary>
        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(new StylesheetResource("/pages/pipelines/pipelineoverviewpage.cs.css"));
            this.IncludeClientResource(new JavascriptResource("/pages/pipelines/pipelineoverviewpage.cs.js"));
        }

        /// <summary>
        /// A timeline with one item per stage, in the order of the pipeline's stages.
        /// </summary>
        private class PipelineTimeline : Timeline4
        {
            public PipelineTimeline(Pipeline pipeline)
            {
                this.CustomClass = "pipeline-timeline";
                foreach (var stage in pipeline.Stages)
                {
                    var item = new Timeline4.Timeline4Item(pipeline, stage);
                    
                    this.Add(item);
                }
            }
        }

        /// <summary>
        /// Turns a target's default server context into a short inline element; any context not
        /// matched below shows "(none)".
        /// </summary>
        internal static Element FormatTargetServers(PipelineStageTarget target)
        {
            switch (target.DefaultServerContext)
            {
                case DefaultTargetServerContext.Environment:
                    // All servers in the environment, e.g. "(all in Prod)".
                    return new Privobex.Web.Controls.SimpleHtml.I("(all in ", target.EnvironmentName, ")");

                case DefaultTargetServerContext.Roles:
                    // One orange badge per role name, followed by "(in Prod)" when an environment
                    // name is set.
                    return new Privobex.Web.Controls.SimpleHtml.Span(target.ServerRoleNames.Select(name => new Privobex.Web.Controls.SimpleHtml.Span { Class = "button solid orange default-hovered", InnerText = name }), new I(" (in " + target.EnvironmentName + ")") { Visible = !string.IsNullOrWhiteSpace(target.EnvironmentName) }) { Class = "inline-button-container small role-container" };

                case DefaultTargetServerContext.Servers:
                    // More than two servers collapse to a count, e.g. three servers in Prod show
                    // "(3 servers in Prod)"; two show "web1, web2 (in Prod)".
                    if (target.ServerNames.Count > 2)
                        return new Privobex.Web.Controls.SimpleHtml.Span("(", target.ServerNames.Count, " servers", new Span(" in " + target.EnvironmentName) { Visible = !string.IsNullOrWhiteSpace(target.EnvironmentName) }, ")");
                    else
                        return new Privobex.Web.Controls.SimpleHtml.Span(string.Join(", ", target.ServerNames), new I(" (in " + target.EnvironmentName + ")") { Visible = !string.IsNullOrWhiteSpace(target.EnvironmentName) });

                case DefaultTargetServerContext.ServerRoles:
                    // Only the first role name is shown, e.g. "(any from web in Prod)"; with no
                    // roles FirstOrDefault gives null and the text reads "(any from ".
                    return new Privobex.Web.Controls.SimpleHtml.Span("(any from " + target.ServerRoleNames.FirstOrDefault(), new Span(" in " + target.EnvironmentName) { Visible = !string.IsNullOrWhiteSpace(target.EnvironmentName) },")");

                default:
                    return new Privobex.Web.Controls.SimpleHtml.I("(none)");
            }
        }
    }
}
