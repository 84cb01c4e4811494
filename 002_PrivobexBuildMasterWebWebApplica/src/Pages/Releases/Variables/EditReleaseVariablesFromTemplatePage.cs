/*
 * Prompts for the release variables that the release template declares, fills each prompt with the
 * value currently stored for the release, and saves the entered values in one transaction. The
 * manage-rights check runs while the controls are built, because ValidatePrivileges is empty. The
 * sensitivity of each saved variable comes from the template's declaration of that variable. An
 * Override button links to the JSON editor page and is visible only to users with
 * restricted-variable editing rights.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Infrastructure;
using Privobex.Security;
using Privobex.BuildMaster.Variables;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls.Variables;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

using static Privobex.BuildMaster.Data.DB;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Releases.Variables
{
    [ModalPage]
    [CanonicalUrl("/release/variables/template")]
    [PageTitle("Set Release Variables")]
    internal sealed class EditReleaseVariablesFromTemplatePage : BuildMasterSimplePage, IPrivilegesValidator
    {
        public static string BuildUrl(int releaseId) => HttpArgumentProvider.BuildUrl<EditReleaseVariablesFromTemplatePage>(Arg("ReleaseId", releaseId));

        [QueryStringArgument]
        public int ReleaseId { get; set; }

        protected override void CreateChildControls()
        {
            
            var model = new ReleaseModel(ReleaseId);

            if (!model.CanManage)
                throw new Privobex.Security.SecuredTaskDeniedException(Privobex.Security.BuildMasterSecuredTask.Releases_Manage, User.UserInfo.Name);
            
            // Case-insensitive lookup, so it throws if stored names differ only in case.
            var values = model.Variables.ToDictionary(v => v.Variable_Name, StringComparer.OrdinalIgnoreCase);

            // get the known variables and their unprocessed values from the variables in context
            var vars = model.ReleaseTemplate.GetReleaseVariables().ToList();
            // Template variables with no stored value keep their own InitialValue.
            foreach (var variable in vars){
                if (values.ContainsKey(variable.Name)){
                    variable.InitialValue = new BuildMasterVariable(values[variable.Name]).UnprocessedValue;
                }
            }

            
            // The prompts get a template context built from the release's application id.
            var ctlVariablePrompts = new VariablePrompts(vars, new Privobex.Extensibility.VariableTemplates.VariableTemplateContext(model.ApplicationModel.ApplicationId.Id));

            var ctlSave = new PostBackButtonLink("Save Variables", () =>
            {
                using (var context = new Data.DB.Context())
                {
                    context.BeginTransaction();
                    foreach (var kvp in ctlVariablePrompts.GetVariableValues())
                    {
                        // Turns each prompt key and value into a variable name, a type code and a
                        // value.
                        var variable = Privobex.BuildMaster.Util.Variables.ExtractVariableData(kvp.Key, kvp.Value);
                        // Matches the template declaration case-insensitively; with no match the
                        // variable is saved as not sensitive.
                        var varData = model.ReleaseTemplate.GetReleaseVariables().Where(r => r.Name.Equals(variable.Name.Name, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                        context.Variables_CreateOrUpdateReleaseVariable(this.ReleaseId, variable.Name.Name, variable.VariableTypeCode, variable.Value, varData?.Sensitive ?? false);
                    }
                    context.CommitTransaction();
                    // Runs only after the commit, still inside the using block.
                    this.CloseModalWindow();
                }
            });

            this.MainContent.Add(
                ctlVariablePrompts,
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new ButtonLink(EditJsonReleaseVariablesPage.BuildUrl(this.ReleaseId), "Override...")
                        {
                            Color = ButtonColor.Black,
                            Visible = WebUserContext.CanPerformTask(Privobex.Security.BuildMasterSecuredTask.VariableManagement_EditRestricted, applicationId: model.ApplicationModel.ApplicationId)
                        }
                    ),
                    ctlSave,
                    new CloseModalButtonLink()
                ));
        }

        /// <summary>
        /// Intentionally empty, since the manage check is in CreateChildControls.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges() {}
    }
}
