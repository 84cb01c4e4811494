/*
 * Shows a modal form that creates a build variable, or edits an existing one named in the query
 * string, with a name, a value and a sensitive flag. Rendering requires the EditBuild task for the
 * build's application, on top of the BrowseBuild attribute. Saving parses the typed name and value
 * and writes them through a create-or-update call, then closes the modal.
 */
using System;
using System.Linq;
using System.Web;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Web.Security;
using Privobex.Data;
using static Privobex.PrivobexLib;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Builds.Variables
{
    [CanonicalUrl("/variables/edit-build-variable")]
    [ModalPage]
    [SecuredTaskRequired(BuildMasterSecuredTask.BrowseBuild)]
    internal sealed class CreateOrEditBuildVariablePage : BuildMasterSimplePage, IPrivilegesValidator
    {
        public static string BuildUrl(int buildId, string variableName = null) => HttpArgumentProvider.BuildUrl<CreateOrEditBuildVariablePage>(
            SimplePageBase.Arg(nameof(BuildId), buildId),
            SimplePageBase.Arg(nameof(VariableName), variableName)
        );

        [QueryStringArgument]
        public int BuildId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string VariableName { get; set; }

        protected override void CreateChildControls()
        {
            var build = new BuildModel(this.BuildId);

            // Checks EditBuild against the build's application before any control is built, so a
            // user with only BrowseBuild is stopped here.
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.EditBuild, null, build.Build.Application_Id, null, null);

            // Names are matched ignoring case. When VariableName is absent, no stored name equals
            // null, so variable stays null and the page is in create mode.
            var variable = DB.Variables_GetBuildVariables(this.BuildId).FirstOrDefault(v => string.Equals(v.Variable_Name, this.VariableName, StringComparison.OrdinalIgnoreCase));
            this.Title = variable != null ? "Edit " + variable.Variable_Name + " Build Variable" : "Create Build Variable";

            // Stored values are bytes and are shown as UTF-8 text; a new variable starts with an
            // empty value.
            string value = variable != null ? UTF8Encoding.GetString(variable.Variable_Value) : "";
            var txtName = new AhTextInput { Value = variable?.Variable_Name };
            var txtValue = new AhTextArea { Rows = 3, Value = value };
            var chkSensitive = new AhCheckboxInput
            {
                LabelText = "Obscure the value of this variable from casual viewing",
                Checked = variable?.Sensitive_Indicator ?? false
            };
            var btnSave = new PostBackButtonLink("Save Variable", () =>
            {
                // The name written is the one ExtractVariableData parses from the text box,
                // together with the type code it yields from the name and value, not the raw
                // input.
                var parsedVariable = Privobex.BuildMaster.Util.Variables.ExtractVariableData(txtName.Value, txtValue.Value);
                DB.Variables_CreateOrUpdateBuildVariable(this.BuildId, parsedVariable.Name.Name, parsedVariable.VariableTypeCode, parsedVariable.Value, chkSensitive.Checked, false);
                this.CloseModalWindow();
            });

            this.MainContent.Add(
                new SlimFormField("Name:", txtName),
                new SlimFormField("Value:", txtValue),
                new SlimFormField("Sensitive:", chkSensitive),
                new ActionButtonContainer(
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
