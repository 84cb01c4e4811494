/*
 * Builds a modal form that edits an existing release's pipeline, display name, template
 * association and template variable values. CreateChildControls loads the release and renders
 * nothing when it is missing or belongs to a different application than the ApplicationId query
 * argument. It then resolves a template, pre-fills that template's variable prompts from the
 * values already stored on the release, and assembles the form. The Save postback writes the
 * release fields first, then each prompted variable, then optionally restores Active status, and
 * finally closes the modal. A separate button rejects the release's active builds and reloads the
 * page.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Variables;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.Variables;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.Data;
using Privobex.Extensibility.VariableTemplates;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using static Privobex.BuildMaster.Data.DB;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Releases
{
    /// <summary>
    /// Requires ReleasesManage_Edit. The explicit ISecuredByApplicationShim member hands the
    /// ApplicationId query argument to that interface as a nullable value.
    /// </summary>
    [CanonicalUrl("/releases/edit")]
    [PageTitle("Edit Release Details")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ReleasesManage_Edit)]
    [ModalPage]
    internal sealed class EditReleasePage : BuildMasterSimplePage, ISecuredByApplicationShim
    {
        [QueryStringArgument]
        public int ApplicationId { get; set; }
        [QueryStringArgument]
        public int ReleaseId { get; set; }
        /// <summary>
        /// When supplied, this replaces the template stored on the release, which is how a template
        /// picked elsewhere reaches this page.
        /// </summary>
        [RaftItemIdQueryStringArgument(IsOptional = true)]
        public RaftItemId ReleaseTemplateId { get; set; }
        /// <summary>
        /// Only matters when ReleaseTemplateId is absent: the release is then edited as having no
        /// template, and the missing-template warning stays hidden.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public bool NoTemplate { get; set; }

        int? ISecuredByApplicationShim.ApplicationId => this.ApplicationId;

        /// <summary>
        /// The argument names must match the query-string property names above. Defaults pass a
        /// null template and a false NoTemplate flag.
        /// </summary>
        public static string BuildUrl(int applicationId, int releaseId, RaftItemId releaseTemplateId = null, bool noTemplate = false)
        {
            return HttpArgumentProvider.BuildUrl<EditReleasePage>(
                Arg("ApplicationId", applicationId),
                Arg("ReleaseId", releaseId),
                Arg("ReleaseTemplateId", releaseTemplateId),
                Arg("NoTemplate", noTemplate)
            );
        }
        protected override void CreateChildControls()
        {
            var releaseModel = new ReleaseModel(this.ReleaseId);

            var release = releaseModel?.Release;
            // A missing release makes the left side null, which never equals an int, so both a
            // missing release and a release from another application end up with an empty page.
            if (release?.Application_Id != this.ApplicationId)
                return;

            var app = Applications_GetApplication(this.ApplicationId);

            // overall release template: supplied, otherwise the one associated with the release
            string templateName = this.ReleaseTemplateId?.ToAppRelativeId(this.ApplicationId);
            templateName = templateName ?? (this.NoTemplate ? null : release.ReleaseTemplate_Name);

            // A supplied id is used as is; otherwise the id is parsed from templateName. When no
            // id results, template stays null, which drives the warning box, the "no template"
            // field and the absence of variable prompts.
            var actualTemplateRaftId = this.ReleaseTemplateId ?? RaftItemId.TryParse(Privobex.Extensibility.RaftRepositories.RaftItemType.ReleaseTemplate, this.ApplicationId, templateName);
            var template = actualTemplateRaftId == null ? null : ReleaseTemplate.LoadFromRaft(actualTemplateRaftId).ReleaseTemplate;

            // this should load the variable values into the variables
            var releaseDetails = new ReleaseModel(this.ReleaseId);
            // Keys are compared case-insensitively, so stored names that differ only in case would
            // make ToDictionary throw.
            var variableValues = releaseDetails.Variables.ToDictionary(v => v.Variable_Name, StringComparer.OrdinalIgnoreCase);
            // The list is materialized so that the same variable objects whose InitialValue is set
            // below are the ones handed to VariablePrompts.
            var templateVariables = template?.GetReleaseVariables()?.ToList();
            if (templateVariables != null)
            {
                foreach (var variable in templateVariables)
                {
                    // Template variables with no stored value keep their template defaults; stored
                    // values are shown unprocessed.
                    if (variableValues.ContainsKey(variable.Name))
                        variable.InitialValue = (new BuildMasterVariable(variableValues[variable.Name])).UnprocessedValue;
                }
            }
            var ctlVariables = template == null ? null : new VariablePrompts(templateVariables, new VariableTemplateContext(this.ApplicationId));

            // The box is left empty when the name just repeats the number, so the placeholder
            // shows. Saving an empty box stores a null name, for example name "1.2" with number
            // "1.2" gives null.
            var txtReleaseName = new AhTextInput
            {
                Placeholder = "Use release number",
                Value = release.Release_Name.Equals(release.Release_Number) ? string.Empty : release.Release_Name
            };

            // Preselects the release's current pipeline by parsing its name into a raft id for
            // this application.
            var txtPipeline = new PipelinePicker(this.ApplicationId, RaftItemId.TryParse(Privobex.Extensibility.RaftRepositories.RaftItemType.Pipeline, this.ApplicationId, release.Pipeline_Name));

            var chkRestoreActive = new AhCheckboxInput
            {
                LabelText = "Restore this release to Active status"
            };

            // Uses the active builds captured when the page was built, then redirects to the same
            // URL so the page is rebuilt with fresh data.
            var rejectExistingActiveButton = new PostBackButtonLink("Reject Active Builds", () =>
            {
                foreach (var build in releaseModel.ActiveBuilds)
                    Builds_RejectBuild(build.Build_Id);

                this.Context.Response.Redirect(this.Context.Request.Url.ToString());
            });
            var save = new PostBackButtonLink("Save Release", () =>
            {
                // The release number and target date are passed back unchanged. The template name
                // is sent only when a template actually loaded, so a stored template that does not
                // exist is cleared, as the warning text states.
                Releases_CreateOrUpdateRelease(
                    ApplicationId: this.ApplicationId,
                    ReleaseNumber: release.Release_Number,
                    PipelineName: txtPipeline.SelectedValue,
                    TargetDate: release.Target_Date,
                    ReleaseName: txtReleaseName.Value.Trim().NullIf(""),
                    ReleaseTemplateName: template != null ? templateName : null
                );

                var variablesValues = ctlVariables?.GetVariableValues();
                if (variablesValues != null)
                {
                    foreach (var variableValue in variablesValues)
                    {
                        // Splits each prompt entry into the variable name, type code and value
                        // that are stored below.
                        var variable = Privobex.BuildMaster.Util.Variables.ExtractVariableData(variableValue.Key, variableValue.Value);
                        // The Sensitive flag comes from the template variable with the same name,
                        // compared case-insensitively, and defaults to false when there is no
                        // match. Every variable written here is stored as not inherited.
                        var templateVariable = template?.GetReleaseVariables().FirstOrDefault(r => r.Name.Equals(variable.Name.Name, StringComparison.OrdinalIgnoreCase));

                        Variables_CreateOrUpdateReleaseVariable(
                            ReleaseId: release.Release_Id,
                            VariableName: variable.Name.Name,
                            VariableTypeCode: variable.VariableTypeCode,
                            VariableValue: variable.Value,
                            Sensitive: templateVariable?.Sensitive ?? false,
                            Inherited: false
                        );
                    }
                }

                // The checkbox is only visible to AdminEdit users on Deployed releases, so for
                // anyone else it stays unchecked.
                if (chkRestoreActive.Checked)
                    AdminEdit_UpdateReleaseStatus(this.ApplicationId, release.Release_Number, "Active");

                this.CloseModalWindow();
            });

            // The information box appears only when active builds exist. The warning appears when
            // the release stores a template name that failed to load and NoTemplate is not set;
            // for example, a stored "Old" that cannot be found shows "Old". Change Template opens
            // the template selection page for this release.
            this.MainContent.Add(
                new InfoBox(
                    InfoBoxType.Information,
                    "There are active builds for this release, and changing the release's pipeline will change the pipeline that those active builds are using. You may want to reject all active builds first.",
                    new ActionButtonContainer(rejectExistingActiveButton)
                )
                {
                    Visible = releaseModel.ActiveBuilds.Any()
                },
                new InfoBox(
                    InfoBoxType.Warning,
                    "The release template \"",
                    new B(release?.ReleaseTemplate_Name ?? "(no template)"),
                    "\" does not exist.  Saving these details will change the release template associated with this release."
                )
                {
                    Visible = release?.ReleaseTemplate_Name != null && template == null && !this.NoTemplate
                },
                template == null
                ? new SlimFormField("Template name:", new I("no template"))
                : new SimplePageControl(
                    new SlimFormField("Template name:", templateName),
                    new SlimFormField("Description:", template.Description)
                    {
                        Visible = !string.IsNullOrEmpty(template.Description)
                    }
                ),
                new SlimFormField("Pipeline:", txtPipeline),
                new SlimFormField("Release name:", txtReleaseName),
                new SlimFormField("Restore active:", chkRestoreActive)
                {
                    HelpText = "Administrators may restore release status of Deployed releases.",
                    Visible = WebUserContext.CanPerformTask(BuildMasterSecuredTask.AdminEdit) && release?.ReleaseStatus_Name == "Deployed"
                },
                ctlVariables,
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new ButtonLink(SelectReleaseTemplatePage.BuildUrl(this.ApplicationId, doNotRedirect: true, releaseId: this.ReleaseId), "Change Template...")
                        {
                            Color = ButtonColor.Teal,
                            Solid = false
                        }
                    ),
                    save,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
