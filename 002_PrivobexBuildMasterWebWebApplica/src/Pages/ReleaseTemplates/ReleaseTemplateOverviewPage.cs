/*
 * Renders the visual editor for one release template, showing the working template that the base
 * page exposes and using the stored raft item's info for existence and last-modified details.
 * CreateChildControls loads the template, fills five container divs through the Create methods,
 * and then lays them out under a tab strip that links to the JSON editor. Each section's edit link
 * opens a modal; when it closes, that section's div and the unsaved-changes div are re-rendered,
 * so validation and commit buttons stay current after every edit. The unsaved-changes div also
 * drives a browser leave-page prompt through its data-unsaved attribute. Committing writes the
 * working template's JSON to the raft item and deletes the working file.
 */
using System;
using System.IO;
using System.Linq;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.Layout;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ReleaseTemplates
{
    [CanonicalUrl("/release-templates/overview")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ReleaseTemplates_Manage)]
    [AllowGlobalAccess]
    [PageTitle("Edit Release Template")]
    internal sealed class ReleaseTemplateOverviewPage : ReleaseTemplateEditorPageBase
    {
        /// <summary>
        /// Holds the validation and unsaved-changes box. Update adds it to every partial render,
        /// and the leave-page script checks its data-unsaved attribute.
        /// </summary>
        private readonly Div divUnsavedWarning = new Div();
        /// <summary>
        /// These section divs are the re-render targets for their own modal links. The Create
        /// methods fill them before they are placed in the layout.
        /// </summary>
        private readonly Div divTemplateDetails = new Div();
        private readonly Div divRestrictions = new Div();
        private readonly Div divDeployables = new Div();
        private readonly Div divVariables = new Div();

        /// <summary>
        /// Builds this page's URL from the application id plus the template id passed as the
        /// TemplateId argument. The tab strip and the other editor pages link back here through it.
        /// </summary>
        public static string BuildUrl(ApplicationId applicationId, RaftItemId templateId)
        {
            return BuildUrlBase<ReleaseTemplateOverviewPage>(applicationId, Arg("TemplateId", templateId));
        }

        protected override void IncludePageClientResources()
        {
            base.IncludePageClientResources();

            this.IncludeClientResource(PrivobexLibWebCR.inedojq_actionhyperlink);
        }

        protected override void CreateChildControls()
        {            
            // A null ReleaseTemplate in the load result stops the page with an
            // HttpArgumentException that names TemplateId.
            var templateLoadResults = ReleaseTemplate.LoadFromRaft(this.TemplateId);

            if (templateLoadResults.ReleaseTemplate == null)
                throw new HttpArgumentException(nameof(this.TemplateId), "Not found");

            var template = templateLoadResults.ReleaseTemplate;

            // CreateUnsavedWarning must run for the data-unsaved attribute to be set on the div
            // that the leave-page script inspects in the browser.
            this.CreateUnsavedWarning();
            this.CreateTemplateDetails();
            this.CreateRestrictions();
            this.CreateDeployables();
            this.CreateVariables();

            // The leave-page guard returns early when any element named __AhTrigger is present. It
            // also returns when the unsaved-changes div is missing or lacks data-unsaved.
            // Otherwise it calls preventDefault and sets returnValue to an empty string, which
            // makes the browser show its built-in confirmation dialog.
            this.HeadContent.Add(
                new RenderClientScriptDelegator(
                    w =>
                        w.WriteLine(
                            "window.onbeforeunload = function(e) {" +
                            "if (document.getElementsByName('__AhTrigger').length) return;" +
                            "var el = document.getElementById('" + this.divUnsavedWarning.ID + "'); " +
                            "if (!el || !el.getAttribute('data-unsaved')) return;" +
                            "e.preventDefault();" +
                            "e.returnValue = '';" +
                            "};"
                        )
                )
            );

            // The "Cancel Create" box is visible only while no stored raft item exists. Its action
            // deletes the working file and refreshes the whole page instead of doing a partial
            // render.
            this.MainContent.Add(
                new BuildMasterBanner(this.ApplicationId, this.WorkingTemplate.Name)
                {
                    { "Release Templates", ListReleaseTemplatesPage.BuildUrl(this.ApplicationId) }
                },
                new AhHiddenInput("thousand"), 
                new ContentContainer(
                    new UnderlinedTabs(
                        new Tab("Visual Editor", BuildUrl(this.ApplicationId, this.TemplateId), selected: true), 
                        new Tab("JSON Editor", EditReleaseTemplateJsonPage.BuildUrl(this.ApplicationId, this.TemplateId))
                    ),
                    this.divUnsavedWarning,                            
                    new InfoBox(
                        InfoBoxType.Warning,
                        new H2("This release template hasn't been created yet."),
                        new ActionButtonContainer(
                            new ActionButtonLink
                            {
                                InnerText = "Cancel Create",
                                Color = ButtonColor.Gray,
                                ConfirmationMessage = "Are you sure you want to cancel editing? Your working changes will be removed.",
                                ActionHandler = ActionHandlerDirective.Create(DeleteWorkingFile, this.TemplateId.ToString()),
                                RefreshOnClose = true
                            }
                        )
                    ) { Visible = !this.RaftTemplateInfo.Exists },
                    new TwoColumnContainer(this.divTemplateDetails, new Div(this.divDeployables, this.divRestrictions)),
                    this.divVariables
                )
            );
        }
        /// <summary>
        /// The box's content depends on two things: whether validation is clean and whether commit
        /// is possible, meaning the template exists and the working copy changed. Valid and not
        /// committable returns with the box left empty. Valid and committable shows Undo, Review
        /// Changes and Commit. Invalid and committable lists errors and warnings, with Undo and
        /// Force Save. Invalid and not committable lists them with no buttons.
        /// </summary>
        private void CreateUnsavedWarning()
        {
            var validation = this.WorkingTemplate.ValidateTemplate();

            var showCommitButton = this.RaftTemplateInfo.Exists && this.WorkingTemplateChanged;
            if (validation.ValidNoWarnings && !showCommitButton)
                return;

            // Marks the box so the onbeforeunload handler will ask before the user leaves the
            // page.
            this.divUnsavedWarning.Attributes["data-unsaved"] = "true";

            var forceSave = new ButtonLink(SaveReleaseTemplatePage.BuildUrl(this.ApplicationId, this.TemplateId), "Review Changes...")
            {
                Color = ButtonColor.Primary
            };
            // Clears the leave-page handler first, so that following this link to the review page
            // does not trigger the unsaved-changes prompt.
            forceSave.Attributes.Add("onclick", "window.onbeforeunload = null;");
            var forceSaveButton = forceSave;

            // When there are errors or warnings, the same link becomes Force Save. It still leads
            // to the review page, where warnings can be accepted but errors hide the commit box.
            if (!validation.ValidNoWarnings)
            {
                forceSaveButton.InnerText = "Force Save...";
                forceSaveButton.Color = ButtonColor.Warning;
            }

            // Undo deletes the working file and re-renders every section plus this box through
            // UpdateAll. It is shown only under the same condition as the review link.
            var undoButton = new ActionButtonLink()
            {
                InnerText = "Undo Changes",
                Color = ButtonColor.Danger,
                ConfirmationMessage = "Are you sure you want to cancel editing? Changes will be reverted.",
                ActionHandler = ActionHandlerDirective.Create(DeleteWorkingFile, this.TemplateId.ToString()),
                UpdateOnClose = UpdateAll(),
                Visible = showCommitButton
            };

            this.divUnsavedWarning.Controls.Add(new InfoBox(
                    validation.ValidNoWarnings ? InfoBoxType.Information : InfoBoxType.Warning,
                    new H2(validation.ValidNoWarnings ? "There are unsaved changes to this Release Template." : "There are errors with this Release Template."),
                    new Ul(validation.Errors.Select(e => new Li("[ERROR] " + e)), validation.Warnings.Select(e => new Li("[WARN] " + e))) { Visible = !validation.ValidNoWarnings },
                    new ActionButtonContainer(
                        undoButton,
                        new SimplePageControl(forceSaveButton) { Visible = showCommitButton },
                        new PostBackButtonLink("Commit Changes", () =>
                        {
                            // The stored item is overwritten with the working template's JSON
                            // before the working file is deleted. The user is then sent to the
                            // template list.
                            RaftItems.WriteItem(this.TemplateId, this.WorkingTemplate.ToJson());
                            DeleteWorkingFile(this.TemplateId.ToString());
                            this.Context.Response.Redirect(ListReleaseTemplatesPage.BuildUrl(this.ApplicationId));
                        }
                        )
                        {
                            Solid = true,
                            Visible = validation.ValidNoWarnings
                        }
                    )
                )
            );
        }
        /// <summary>
        /// Last Modified shows the stored item's user and UTC write time, or the word "new" when no
        /// stored item exists. An empty or null pipeline shows an error block instead of a link. A
        /// null description falls back to a single space.
        /// </summary>
        private void CreateTemplateDetails()
        {
            var modified = this.RaftTemplateInfo.Exists ?
                WUtil.FormatFriendlyUserActionTime(this.RaftTemplateInfo.ModifiedByUser, this.RaftTemplateInfo.LastWriteTime.UtcDateTime, DateTimeFormat.DateAndTime) :
                "new";

            object pipelineContent;
            if (!string.IsNullOrEmpty(this.WorkingTemplate.Pipeline))
                pipelineContent = new PipelineHyperlink(this.ApplicationId, this.WorkingTemplate.Pipeline);
            else
                pipelineContent = InfoBlock.Error("No Pipeline");

            this.divTemplateDetails.Controls.Add(
                new TitledContainer(
                    new TitledContainerHeading("Release Template Details", new ModalHyperLink(EditReleaseTemplateDetailsPage.BuildUrl(this.ApplicationId, this.TemplateId), "edit details")
                    {
                        UpdateOnClose = Update(this.divTemplateDetails)
                    }),
                    new StyledTable(
                        new StyledTableRow("Name", this.TemplateId.ToAppRelativeId(this.ApplicationId)),
                        new StyledTableRow("Description", this.WorkingTemplate.Description ?? " "),
                        new StyledTableRow("Pipeline", pipelineContent),
                        new StyledTableRow("Last Modified", modified)
                    )
                )
            );
        }
        /// <summary>
        /// RestrictOverridePipeline true shows "Pipeline can't be changed" as a danger block; false
        /// shows "Overriding is allowed". RestrictVariables true shows "Restrict to template";
        /// false shows that all variables may be added.
        /// </summary>
        private void CreateRestrictions()
        {            
            this.divRestrictions.Controls.Add(
                new TitledContainer(
                    new TitledContainerHeading(
                        "Template Restrictions",
                        new ModalHyperLink(EditReleaseTemplateRestrictionsPage.BuildUrl(this.ApplicationId, this.TemplateId), "change")
                        {
                            UpdateOnClose = Update(this.divRestrictions)
                        }
                    ),
                    new StyledTable(
                        new StyledTableRow(
                            "Pipeline:",
                            !this.WorkingTemplate.RestrictOverridePipeline
                                ? new InfoBlock("Overriding is allowed")
                                {
                                    BlockType = InfoBlockType.Secondary,
                                    Solid = false
                                }
                                : new InfoBlock("Pipeline can't be changed")
                                {
                                    BlockType = InfoBlockType.Danger,
                                    Solid = false
                                }
                        ),
                        new StyledTableRow(
                            "Variables:",
                            this.WorkingTemplate.RestrictVariables
                                ? new InfoBlock("Restrict to template")
                                {
                                    BlockType = InfoBlockType.Danger,
                                    Solid = false
                                }
                                : new InfoBlock("Allow all variables to be added")
                                {
                                    BlockType = InfoBlockType.Secondary,
                                    Solid = false
                                }
                        )
                    )
                )
            );
        }
        /// <summary>
        /// When the legacy deployables setting is false, this div stays empty but is still placed
        /// in the right column and still included by UpdateAll. The include list row is visible
        /// only for the Include option. It shows one line per deployable: its name, then its
        /// referenced release number.
        /// </summary>
        private void CreateDeployables()
        {            
            if (BuildMasterConfig.Legacy.Deployables == false)
                return;
            
            this.divDeployables.Controls.Add(
                new TitledContainer(
                    new TitledContainerHeading(
                        "Deployables (Legacy) Configuration",
                        new ModalHyperLink(EditReleaseTemplateDeployablesPage.BuildUrl(this.ApplicationId, this.TemplateId), "change")
                        {
                            UpdateOnClose = Update(this.divDeployables)
                        }
                    ),
                    new StyledTable(
                        new StyledTableRow("Default deployables:", this.WorkingTemplate.DefaultDeployableOption.ToString()),
                        new StyledTableRow(
                            "Include deployables:",
                            new StyledTableCell(this.WorkingTemplate.Deployables.Select(d => new Div(d.Name + " " + d.ReferencedReleaseNumber)))
                        ) { Visible = this.WorkingTemplate.DefaultDeployableOption == DefaultDeployableOption.Include }
                    )
                )
            );
        }
        /// <summary>
        /// Builds one row per template variable. The Select index i is passed to the edit, source
        /// and delete actions, so each of them addresses a variable by its position in
        /// TemplateVariables.
        /// </summary>
        private void CreateVariables()
        {            
            this.divVariables.Controls.Add(
                new TitledContainer(
                    new TitledContainerHeading(
                        "Template Variables (Prompts)",
                        new ModalHyperLink(EditReleaseTemplateVariablePage.BuildUrl(this.ApplicationId, this.TemplateId), "add")
                        {
                            UpdateOnClose = Update(this.divVariables)
                        }
                    ),
                    new StyledTable(
                        new StyledTableHeaderRow("Name", "Usage", "Initial Value", "Type", ""),
                        this.WorkingTemplate.TemplateVariables.Select((TemplateVariable v, int i) => 
                        {
                            // A null or empty initial value is shown in italics as "not set", with
                            // "(required)" added when the variable is Required.
                            var iv = (object)v.InitialValue;
                            if (string.IsNullOrEmpty(v.InitialValue))
                                iv = v.Required ? new I("not set (required)") : new I("not set");

                            var typename = (object)v.Type.GetDescription();
                            // A type name becomes a modal link to the source editor for variable i
                            // only when the type is not basic and has at least one persistent
                            // property.
                            if (!v.Type.IsBasicType && Persistence.GetPersistentProperties(v.Type.GetType(), false).Any())
                            {
                                var sbl = new ModalHyperLink(typename)
                                {
                                    Href = EditReleaseTemplateVariableSourcePage.BuildUrl(this.ApplicationId, this.TemplateId, i),
                                    UpdateOnClose = Update(this.divVariables)
                                };

                                typename = sbl;
                            }

                            // For example, Pipeline usage with stage names Build and Test shows
                            // "Pipeline (Build,Test)", and with no stage names it shows "Pipeline
                            // (all stages)". A usage of None becomes a "Not Prompted" block. Any
                            // other usage shows the enum text unchanged.
                            object usage = v.Usage.ToString();                            
                            if (v.Usage.HasFlag(TemplateVariableUsage.Pipeline))                                
                            {
                                if (v.PipelineStageNames.Count == 0)
                                    usage += " (all stages)";
                                else
                                    usage += " (" + String.Join(",", v.PipelineStageNames) + ")";
                            }
                            else if (v.Usage == TemplateVariableUsage.None)
                            {
                                usage = new InfoBlock("Not Prompted") { BlockType = InfoBlockType.Secondary, Solid = false };
                            }

                            return new StyledTableRow(
                                new ModalHyperLink(EditReleaseTemplateVariablePage.BuildUrl(this.ApplicationId, this.TemplateId, i), v.Name)
                                {
                                    UpdateOnClose = Update(this.divVariables),
                                },
                                usage,                                
                                iv,
                                typename,
                                new SmallDeleteActionButton(ActionHandlerDirective.Create(DeleteVariable, this.TemplateId.ToString(), i))
                                {
                                    UpdateOnClose = Update(this.divVariables),
                                }
                            );
                        }
                        )
                    )
                    {
                        // The variables table and the explanatory info box depend on the same
                        // count, so exactly one of them is visible.
                        Visible = this.WorkingTemplate.TemplateVariables.Count > 0,
                        ID = "template-variables"
                    },
                    
                    new InfoBox(InfoBoxType.Information, new H2("Template Variables are used to prompt for input when creating a release."))
                    {
                        Visible = this.WorkingTemplate.TemplateVariables.Count == 0
                    }
                )
            );
        }
        /// <summary>
        /// Appends the unsaved-changes div to the given targets. For example, Update(divVariables)
        /// re-renders both divVariables and divUnsavedWarning, which keeps validation and commit
        /// state fresh after any modal closes.
        /// </summary>
        private PartialRenderDirective Update(params Element[] el)
        {
            return new PartialRenderDirective(el.Concat(new[] { this.divUnsavedWarning }).ToArray());
        }
        /// <summary>
        /// Targets all four section divs, with Update adding the unsaved-changes div.
        /// </summary>
        private PartialRenderDirective UpdateAll()
        {
            return Update(this.divDeployables, this.divTemplateDetails, this.divRestrictions, this.divVariables);
        }
        /// <summary>
        /// The Ajax handler parses the template id string, loads the working template, removes the
        /// variable at the row index given by CreateVariables, and saves the working template. The
        /// stored raft item is left unchanged until a commit.
        /// </summary>
        [AjaxMethod]
        private static void DeleteVariable(string templateId, int sequence)
        {
            var rid = RaftItemId.Parse(templateId);
            var wt = GetWorkingTemplate(rid);
            wt.TemplateVariables.RemoveAt(sequence);
            SaveWorkingTemplate(rid, wt);
        }
    }
}
