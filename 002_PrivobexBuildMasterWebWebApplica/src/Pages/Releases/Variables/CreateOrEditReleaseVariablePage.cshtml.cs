/*
 * Modal page that creates a release variable or edits one found by name. It checks that the caller
 * may manage the release and fills the name, value and sensitive inputs from the existing variable
 * if there is one. On save it parses the inputs with ExtractVariableData and writes them with a
 * create-or-update call before closing.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Web.Security;
using Privobex.Data;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using PageFreeModalPage = Privobex.Web.PageFree.ModalPageAttribute;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Releases.Variables
{
    [PageFreeModalPage]
    [CanonicalUrl("/variables/edit-release-variable")]
    internal sealed class CreateOrEditReleaseVariablePage : BuildMasterSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Leaving variableName null opens the page in create mode, since no variable will match.
        /// </summary>
        public static string BuildUrl(int releaseId, string variableName = null) => HttpArgumentProvider.BuildUrl<CreateOrEditReleaseVariablePage>(Arg("ReleaseId", releaseId), Arg("VariableName", variableName));

        [QueryStringArgument]
        public int ReleaseId { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public string VariableName { get; set; }

        protected override void CreateChildControls()
        {
            var release = new ReleaseModel(this.ReleaseId, null);

            // The privilege check is made here, after the release is loaded, rather than in
            // ValidatePrivileges.
            if (!release.CanManage)
                throw new SecuredTaskDeniedException(BuildMasterSecuredTask.ManageReleases, User.UserInfo.Name);

            // Names match case-insensitively; if VariableName is null or no variable has that
            // name, variable is null and the page acts as create.
            var variable = DB.Variables_GetReleaseVariables(this.ReleaseId).FirstOrDefault(v => string.Equals(v.Variable_Name, this.VariableName, StringComparison.OrdinalIgnoreCase));

            this.Title = variable != null ? $"Edit {variable.Variable_Name} Release Variable" : "Create Release Variable";
            // The stored value is bytes and is decoded as UTF-8 for the text area.
            var valueText = variable != null ? PrivobexLib.UTF8Encoding.GetString(variable.Variable_Value) : string.Empty;

            var txtName = new AhTextInput
            {
                Value = variable?.Variable_Name
            };

            var txtValue = new AhTextArea
            {
                Rows = 3,
                Value = valueText
            };

            var chkSensitive = new AhCheckboxInput
            {
                LabelText = "Obscure the value of this variable from casual viewing",
                Checked = variable?.Sensitive_Indicator ?? false
            };

            var btnSave = new PostBackButtonLink("Save Variable", () =>
            {
                // The name, type code and value saved come from ExtractVariableData applied to the
                // typed name and value text, not from the inputs directly.
                var result = Privobex.BuildMaster.Util.Variables.ExtractVariableData(txtName.Value, txtValue.Value);

                DB.Variables_CreateOrUpdateReleaseVariable(
                    this.ReleaseId,
                    result.Name.Name,
                    result.VariableTypeCode,
                    result.Value,
                    chkSensitive.Checked,
                    false
                );

                this.CloseModalWindow();
            });

            this.MainContent.Add(
                new SlimFormField("Name:", txtName),
                new SlimFormField("Value:", txtValue),
                new SlimFormField("Sensitive:", chkSensitive),
                new ActionButtonContainer(btnSave, new CloseModalButtonLink())
            );
        }

        /// <summary>
        /// Empty: the check for this page is made in CreateChildControls.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
