/*
 * Second step of variable editing, for variable types that carry their own configurable fields. It
 * finds the variable at VariableIndex in the working template and binds a type-specific editor to
 * the variable's existing Type instance. On save the editor's values are written back into that
 * same instance before the template is saved and the modal closes.
 */
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Controls;
using Privobex.Extensibility;
using Privobex.Extensibility.Credentials;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Editors;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ReleaseTemplates
{
    [CanonicalUrl("/release-templates/edit/variable-source")]
    [PageTitle("Edit Template Variable Source")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Operations_Releases_ManageTemplates)]
    [ModalPage]
    internal sealed class EditReleaseTemplateVariableSourcePage : ReleaseTemplateEditorPageBase
    {
        public static string BuildUrl(ApplicationId applicationId, RaftItemId templateId, int variableIndex)
        {
            return BuildUrlBase<EditReleaseTemplateVariableSourcePage>(applicationId, Arg("TemplateId", templateId), Arg("VariableIndex", variableIndex));
        }

        [QueryStringArgument]
        public int VariableIndex { get; set; }

        protected override void CreateChildControls()
        {
            // An index at or past the end of the list, e.g. 3 when there are three variables,
            // closes the modal instead of showing the editor.
            if (this.WorkingTemplate.TemplateVariables.Count <= this.VariableIndex)
            {
                this.CloseModalWindow();
                return;
            }

            var variable = this.WorkingTemplate.TemplateVariables[this.VariableIndex];
            var instance = variable.Type;
            var editor = VariableTemplateTypeEditor.GetEditor(instance.GetType());
            editor.BindToInstance(instance);
            // The editor gets a credential resolution context built from the current application.
            editor.EditorContext = new CredentialResolutionContext(this.ApplicationId, null);

            var btnSave = new PostBackButtonLink("Save Variable", () =>
            {
                // Values go into the same Type object the variable holds, so variable.Type needs
                // no reassignment before the template is saved.
                editor.WriteToInstance(instance);
                this.SaveWorkingTemplateAndClose();
            });

            this.MainContent.Add(
                InfoBox.Info("This Variable Type has additional fields which may be configured."),
                new SlimFormField("Variable name:", variable.Name),
                editor.EditorControl,
                new ActionButtonContainer(btnSave, new CloseModalButtonLink())
            );
        }
    }
}
