/*
 * Prompts for the build variables declared by the release template of one build, pre-filled with
 * any values the build already has, and saves them all in one database transaction. Viewing needs
 * BrowseBuild on the build's application. Saving, and seeing the Override button that opens the
 * raw JSON editor, need EditBuild. Each saved entry is parsed into a name, type code and value,
 * and its sensitive flag comes from the matching template entry.
 */
using System;
using System.Linq;
using System.Web;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Variables;
using Privobex.Extensibility.VariableTemplates;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls.Variables;
using Privobex.Data;
using static Privobex.PrivobexLib;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Builds.Variables
{
    [CanonicalUrl("/builds/variables/edit-by-template")]
    [ModalPage]
    internal sealed class EditBuildVariablesFromTemplatePage : BuildMasterSimplePage, IPrivilegesValidator
    {
        [QueryStringArgument]
        public int BuildId { get; set; }

        public static string BuildUrl(int buildId) => HttpArgumentProvider.BuildUrl<EditBuildVariablesFromTemplatePage>(
            SimplePageBase.Arg(nameof(BuildId), buildId)
        );

        protected override void CreateChildControls()
        {
            this.Title = "Set Build Variables";
            var model = new BuildModel(this.BuildId);

            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.BrowseBuild, null, model.Build.Application_Id, null, null);
            // Keyed ignoring case so that a template name matches a stored name differing only in
            // case. ToDictionary throws if two stored names differ only in case.
            var currentValues = model.BuildVariables.ToDictionary(v => v.Variable_Name, StringComparer.OrdinalIgnoreCase);
            var requestedVariables = model.ReleaseTemplate.GetBuildVariables().ToList();
            foreach (var variable in requestedVariables)
            {
                // Only template variables that already have a stored value get an initial value;
                // the others keep whatever the template sets.
                if (currentValues.ContainsKey(variable.Name))
                    variable.InitialValue = new BuildMasterVariable(currentValues[variable.Name]).UnprocessedValue;
            }

            // Missing application or release ids are passed as 0.
            var ctlVariablePrompts = new VariablePrompts(requestedVariables, new VariableTemplateContext(model.Build.Application_Id ?? 0, model.Build.Release_Id ?? 0));
            var btnSave = new PostBackButtonLink("Save Variables", () =>
            {
                // Checked again at click time because rendering only required BrowseBuild.
                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.EditBuild, null, model.Build.Application_Id, null, null);
                using (var context = new DB.Context())
                {
                    context.BeginTransaction();

                    foreach (var variableName in ctlVariablePrompts.GetVariableValues())
                    {
                        var parsedVariable = Privobex.BuildMaster.Util.Variables.ExtractVariableData(variableName.Key, variableName.Value);
                        // The template is searched again for each saved value; a value with no
                        // matching template name is saved as not sensitive.
                        var releaseVariable = model.ReleaseTemplate.GetBuildVariables().FirstOrDefault(r => r.Name.Equals(parsedVariable.Name.Name, StringComparison.OrdinalIgnoreCase));
                        context.Variables_CreateOrUpdateBuildVariable(this.BuildId, parsedVariable.Name.Name, parsedVariable.VariableTypeCode, parsedVariable.Value, releaseVariable?.Sensitive ?? false, false);
                    }

                    // All writes commit together, and the modal closes only after the commit
                    // returns.
                    context.CommitTransaction();

                    this.CloseModalWindow();
                }
            });

            this.MainContent.Add(
                ctlVariablePrompts,
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new ButtonLink(EditJsonBuildVariablesPage.BuildUrl(this.BuildId), "Override...")
                        {
                            Color = ButtonColor.Blue,
                            Visible = WebUserContext.CanPerformTask(BuildMasterSecuredTask.EditBuild, null, model.Build.Application_Id, null, null)
                        }
                    ),
                    btnSave,
                    new CloseModalButtonLink()
                )
            );
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
