/*
 * Modal form that creates or edits an API key: its text, its description and a set of permission
 * flags stored as serialized XML. An existing key is loaded when ApiKeyId is given, and its stored
 * settings are deserialized to pre-fill the checkboxes. Saving builds a fresh ApiKey from the form
 * and passes it, along with the key text (generated when blank), to a single create-or-update
 * call. A failed save keeps the modal open and lists the error message.
 */
using System;
using System.Security.Cryptography;
using Privobex.BuildMaster.ApiKeys;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.Serialization;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ApiKeys
{
    [ModalPage]
    [CanonicalUrl("/administration/api-keys/edit")]
    [PageTitle("Create API Key")]
    [SecuredTaskRequired(BuildMasterSecuredTask.GlobalConfig)]
    internal sealed class EditApiKeyPage : BuildMasterSimplePage
    {
        /// <summary>
        /// There are 64 characters, and since 256 is a multiple of 64, each byte maps evenly onto
        /// one of them in GenerateKey.
        /// </summary>
        private const string KeyCharacters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_";

        /// <summary>
        /// Absent means a new key; the page title stays "Create API Key".
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? ApiKeyId { get; set; }

        public static string BuildUrl(int? apiKeyId = null)
        {
            return HttpArgumentProvider.BuildUrl<EditApiKeyPage>(Arg("ApiKeyId", apiKeyId));
        }

        protected override void CreateChildControls()
        {
            var data = DB.ApiKeys_GetApiKey(this.ApiKeyId);
            // With no stored row, apiKey stays null and every permission checkbox below falls back
            // to unchecked.
            var apiKey = data != null ? Persistence.DeserializeFromPersistedObjectXml<ApiKey>(data.ApiKey_Configuration, true) : null;
            if (apiKey != null)
            {
                this.Title = "Edit API Key";
            }

            var ctlError = new InfoBox("There were errors saving the API key:")
            {
                BoxType = InfoBoxType.Error,
                Visible = false
            };

            var txtKey = new AhTextInput
            {
                MaxLength = 50,
                Placeholder = "Auto-generated",
                Value = data?.ApiKey_Text
            };

            var txtDescription = new AhTextArea
            {
                Rows = 5,
                Value = data?.ApiKey_Description
            };

            var chkNative = new AhCheckboxInput
            {
                LabelText = "Grant access to Native API (i.e. SOAP & JSON APIs)",
                Checked = apiKey?.AllowNativeApi ?? false
            };

            var chkViewInfrastructure = new AhCheckboxInput
            {
                LabelText = "Grant permission to view infrastructure data externally",
                Checked = apiKey?.CanViewInfrastructure ?? false
            };

            var chkUpdateInfrastructure = new AhCheckboxInput
            {
                LabelText = "Grant permission to update infrastructure in this instance from external data",
                Checked = apiKey?.CanUpdateInfrastructure ?? false
            };

            var chkVariablesManagementApi = new AhCheckboxInput
            {
                LabelText = "Grant access to Variables Management API",
                Checked = apiKey?.AllowVariablesManagementApi ?? false
            };

            var chkReleaseAndPackageDeployment = new AhCheckboxInput
            {
                LabelText = "Grant access to Release & Build Deployment API",
                Checked = apiKey?.AllowReleaseAndPackageDeploymentApi ?? false
            };

            var chkAppManagement = new AhCheckboxInput
            {
                LabelText = "Grant access to Application Management API",
                Checked = apiKey?.AllowApplicationManagementApi ?? false
            };

            var chkCIBadgeApi = new AhCheckboxInput
            {
                LabelText = "Grant access to CI Badge API",
                Checked = apiKey?.AllowCIBadgeApi ?? false
            };

            // An empty value is stored as null (see NullIf on save); the placeholder suggests the
            // key then acts as the system user.
            var txtImpersonateUser = new AhTextInput
            {
                Placeholder = "system",
                Value = apiKey?.ImpersonateUser,
                MaxLength = 50
            };

            var btnSubmit = new PostBackButtonLink("Save API Key", () =>
            {
                try
                {
                    // Every flag is taken from the form, so no setting from the previously stored
                    // ApiKey carries over.
                    var updatedKey = new ApiKey
                    {
                        AllowNativeApi = chkNative.Checked,
                        CanUpdateInfrastructure = chkUpdateInfrastructure.Checked,
                        CanViewInfrastructure = chkViewInfrastructure.Checked,
                        AllowVariablesManagementApi = chkVariablesManagementApi.Checked,
                        AllowReleaseAndPackageDeploymentApi = chkReleaseAndPackageDeployment.Checked,
                        AllowApplicationManagementApi = chkAppManagement.Checked,
                        AllowCIBadgeApi = chkCIBadgeApi.Checked,
                        ImpersonateUser = txtImpersonateUser.Value.NullIf(string.Empty)
                    };

                    DB.ApiKeys_CreateOrUpdateApiKey(
                        txtKey.Value.CoalesceString(EditApiKeyPage.GenerateKey()),
                        txtDescription.Value,
                        Persistence.SerializeToPersistedObjectXml(updatedKey),
                        this.ApiKeyId
                    );

                    // Reached only if the save did not throw; otherwise the modal stays open with
                    // the error box.
                    this.CloseModalWindow();
                }
                catch (Exception ex)
                {
                    // Messages pile up across repeated failed saves, since the error box is never
                    // cleared.
                    ctlError.Controls.Add(new P(ex.Message));
                    ctlError.Visible = true;
                }
            });

            this.MainContent.Add(
                ctlError,
                InfoBox.Info(
                    new P(
                        "Visit the ",
                        new A("https://vendor.example/support/documentation/buildmaster/reference/api?utm_source=buildmaster&utm_medium=product&utm_content=api&utm_campaign=buildmaster52", "BuildMaster API Reference")
                        {
                            Target = "_blank"
                        },
                        " documentation for more information regarding the available API endpoints."
                    )
                ),
                new SlimFormField("Key:", txtKey),
                new SlimFormField("Description:", txtDescription),
                new SlimFormField("Native API:", chkNative),
                new SlimFormField(
                    "Infrastructure management:",
                    new Div(chkViewInfrastructure),
                    new Div(chkUpdateInfrastructure)
                ),
                new SlimFormField(
                    "Variables management:",
                    new Div(chkVariablesManagementApi)
                ),
                new SlimFormField(
                    "Release & build deployment:",
                    new Div(chkReleaseAndPackageDeployment)
                ),
                new SlimFormField(
                    "Application management:",
                    new Div(chkAppManagement)
                ),
                new SlimFormField(
                    "CI badge:",
                    new Div(chkCIBadgeApi)
                ),
                new SlimFormField(
                    "Impersonate user:",
                    new Div(txtImpersonateUser)
                )
                {
                    HelpText = "Requests with this key to the Variables Management and Release & Build Deployment APIs will be processed as if the specified user's credentials were used."
                },
                new ActionButtonContainer(
                    btnSubmit,
                    new CloseModalButtonLink
                    {
                        InnerText = "Cancel"
                    }
                )
            );
        }

        /// <summary>
        /// Produces a 20-character key, one character per random byte. For example, byte 200 gives
        /// 200 % 64 = 8, which is "I".
        /// </summary>
        private static string GenerateKey()
        {
            // A cryptographic generator is used rather than System.Random, and it is disposed
            // after use.
            using (var random = RandomNumberGenerator.Create())
            {
                var data = new byte[20];
                random.GetBytes(data);

                var chars = new char[data.Length];
                for (int i = 0; i < data.Length; i++)
                {
                    chars[i] = KeyCharacters[data[i] % KeyCharacters.Length];
                }

                return new string(chars);
            }
        }
    }
}
