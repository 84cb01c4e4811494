/*
 * Renders a modal form that creates a new secure credential or edits an existing one, then stores
 * it through the data layer. Query-string arguments pick either an existing credential by id or a
 * credential type with an optional application context. CreateChildControls loads the record,
 * checks the user's task permissions, gets a type-specific editor from CredentialsEditor, and
 * fills application and environment drop-downs filtered by permission. The save button's post-back
 * handler copies the editor's values into a credential instance, serializes it to XML and calls
 * Credentials_CreateOrUpdateCredential. It then redirects to a local ReturnUrl or closes the
 * modal. The BuildUrl overloads produce links for edit mode and create mode.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.Extensibility.Credentials;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Editors;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using BuildMasterData = Privobex.BuildMaster.Data.DB;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Credentials
{
    /// <summary>
    /// The attribute requires ManageSecureCredentials in general; the checks per application and
    /// per environment are made in CreateChildControls.
    /// </summary>
    [Privobex.Web.PageFree.PageTitle("Create Secure Credential")]
    [Privobex.Web.PageFree.ModalPage(MinimumWidth = 600, MinimumHeight = 400)]
    [Privobex.Web.PageFree.CanonicalUrl("/secure-credentials/edit")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageSecureCredentials)]
    internal sealed class EditSecureCredentialsPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Holds the application context from the link; when an existing credential loads, it is
        /// overwritten with that credential's own application.
        /// </summary>
        [IdQueryStringArgument(IsOptional = true)]
        public ApplicationId ApplicationId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? EnvironmentId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? CredentialId { get; set; }
        /// <summary>
        /// Only used in create mode; for an existing credential, the runtime type of the
        /// deserialized instance takes precedence.
        /// </summary>
        [QualifiedTypeQueryStringArgument(IsOptional = true)]
        public Type Type { get; set; }
        /// <summary>
        /// Followed after saving only when WUtil.IsLocalUrl accepts it; otherwise the modal just
        /// closes.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string ReturnUrl { get; set; }
        /// <summary>
        /// When true, the Environment and OtterScript usage fields are hidden.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public bool SimplifiedView { get; set; }

        /// <summary>
        /// Link for edit mode: only the id is passed, and the application and environment come from
        /// the stored record.
        /// </summary>
        public static string BuildUrl(int credentialId)
        {
            return BuildUrlBase<EditSecureCredentialsPage>(Arg("CredentialId", credentialId));
        }
        /// <summary>
        /// Link for create mode: the credential type to instantiate, the application context and
        /// where to return after saving.
        /// </summary>
        public static string BuildUrl(Type type, ApplicationId applicationId, string returnUrl)
        {
            return BuildUrlBase<EditSecureCredentialsPage>(Arg("Type", type), Arg("ApplicationId", applicationId), Arg("ReturnUrl", returnUrl));
        }

        protected override void CreateChildControls()
        {
            // Captured before the credential's application replaces ApplicationId, so the checks
            // and drop-downs below still see the context the page was opened with.
            var appIdInContext = this.ApplicationId;

            Data.Tables.Credentials_Extended cred = null;
            if (this.CredentialId != null)
            {
                cred = BuildMasterData.Credentials_GetCredential(this.CredentialId);
                // A missing credential, or one owned by another application than a non-global
                // context, closes the modal; for example, context application 5 with a credential
                // in application 7.
                if (cred == null || (!appIdInContext.IsGlobal && appIdInContext != cred.Application_Id))
                {
                    this.CloseModalWindow(true);
                    return;
                }

                this.Title = "Edit " + cred.Credential_Name + " Secure Credential";
                this.ApplicationId = cred.Application_Id;
                this.EnvironmentId = cred.Environment_Id;
            }
            // Runs after the overwrite, so in edit mode the check uses the credential's own
            // application and environment, not the link's.
            if (!UserContext.Current.CanPerformTask(BuildMasterSecuredTask.ManageSecureCredentials, applicationId: this.ApplicationId, environmentId: this.EnvironmentId))
            {
                this.CloseModalWindow(true);
                return;
            }

            // Stays null in create mode, which makes the type fall back to the Type argument.
            var instance = cred == null ? null : Persistence.DeserializeFromPersistedObjectXml<SecureCredentials>(cred.Configuration_Xml, true);
            var type = instance?.GetType() ?? this.Type;
            if (type == null)
            {
                this.CloseModalWindow(true);
                return;
            }

            // A credential class without a DisplayName attribute shows its bare class name.
            var typeName = type.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? type.Name;

            var canManageSecureValues = UserContext.Current.CanPerformTask(BuildMasterSecuredTask.ManageSecureValues, applicationId: this.ApplicationId, environmentId: this.EnvironmentId);
            // Checked with no application or environment, so it answers for global scope only; it
            // controls the "(global)" option and the Application field.
            var canManageGlobal = UserContext.Current.CanPerformTask(BuildMasterSecuredTask.ManageSecureCredentials);

            // The placeholder removes spaces from the display name, so "User Name" gives "e.g.
            // MyUserName".
            var txtName = new AhTextInput
            {
                Placeholder = "e.g. My" + typeName.Replace(" ", ""),
                Required = true,
                Value = cred?.Credential_Name,
                ServerValidate = CommonNameValidator.ValidateSecureResource
            };

            var fldDescription = new AhTextArea
            {
                Placeholder = "how to use the credential, how it might differ from others of same type, etc.",
                Rows = 4,
                Value = cred?.Description_Text
            };

            // The box is unchecked in create mode, and also when the stored indicator is null.
            var chkAllowFunctionAccess = new AhCheckboxInput
            {
                Checked = (bool)(cred?.AllowFunctionAccess_Indicator ?? false),
                LabelText = "Allow encrypted properties to be accessed in OtterScript using the $CredentialProperty() function"
            };

            var ddlApplications = new Select();
            if (canManageGlobal)
            {
                ddlApplications.Items.Add(new Option("(global)", ""));
            }
            // A global context lists every application the user may manage credentials for. An
            // application context offers only that application, preselected.
            if (appIdInContext.IsGlobal)
            {
                ddlApplications.Items.AddRange(
                    ApplicationCache.GetApplications(false)
                    .Where(a => WebUserContext.CanPerformTask(BuildMasterSecuredTask.ManageSecureCredentials, applicationId: a.Application_Id))
                    .Select(a => new Option(a.Application_Name, a.Application_Id.ToString()))
                );
                ddlApplications.SelectedValue = cred?.Application_Id?.ToString();
            }
            else
            {
                ddlApplications.Items.Add(new Option(appIdInContext.Name, appIdInContext.Id.ToString(), true));
            }

            var ddlEnvironment = new Select();
            // "(any)" appears only if the user may manage credentials for the whole application,
            // not just for certain environments.
            if (UserContext.Current.CanPerformTask(BuildMasterSecuredTask.ManageSecureCredentials, applicationId: this.ApplicationId))
            {
                ddlEnvironment.Items.Add(new Option("(any)", string.Empty));
            }
            ddlEnvironment.Items.AddRange(
                BuildMasterData.Environments_GetEnvironments()
                .Where(e => UserContext.Current.CanPerformTask(BuildMasterSecuredTask.ManageSecureCredentials, applicationId: this.ApplicationId, environmentId: e.Environment_Id))
                .Select(e => new Option(e.Environment_Name, e.Environment_Id.ToString()))
            );
            // A null EnvironmentId gives an empty string, which selects the "(any)" option.
            ddlEnvironment.SelectedValue = this.EnvironmentId.ToString();

            // The editor is bound to the stored values only in edit mode; in create mode it starts
            // empty.
            var editor = CredentialsEditor.GetEditor(type);
            if (instance != null)
                editor.BindToInstance(instance);

            var postBackSave = new PostBackButtonLink("Save Credential", () =>
            {
                // Edit mode updates the loaded instance; create mode builds a new one through the
                // type's parameterless constructor.
                var c = instance ?? (SecureCredentials)Activator.CreateInstance(type);
                editor.WriteToInstance(c);

                int? appId;
                // The application comes from the drop-down only when it was shown with choices.
                // Otherwise it is fixed to the current ApplicationId.
                if (appIdInContext.IsGlobal || canManageGlobal)
                {
                    appId = AH.ParseInt(ddlApplications.SelectedValue);
                }
                else
                {
                    appId = this.ApplicationId.Id;
                }

                var envId = AH.ParseInt(ddlEnvironment.SelectedValue);

                // The function-access flag is sent only when the user may manage secure values for
                // the chosen application and environment; otherwise null is passed. A null
                // CredentialId means a new record.
                BuildMasterData.Credentials_CreateOrUpdateCredential(
                    txtName.Value,
                    envId,
                    appId,
                    fldDescription.Value,
                    Persistence.SerializeToPersistedObjectXml(c),
                    UserContext.Current.CanPerformTask(BuildMasterSecuredTask.ManageSecureValues, applicationId: appId, environmentId: envId) ? chkAllowFunctionAccess.Checked : (bool?)null,
                    this.CredentialId
                );

                // The return after the redirect stops CloseModalWindow from also running.
                if (WUtil.IsLocalUrl(this.ReturnUrl))
                {
                    this.Context.Response.Redirect(this.ReturnUrl);
                    return;
                }

                this.CloseModalWindow(false);
            });

            // Fields appear in this order. The "Show Secret Fields" link shows only for an
            // existing credential and a user who may manage secure values.
            this.MainContent.Add(
                new SlimFormField("Credential type:", typeName),
                new SlimFormField("Credential name:", txtName),
                editor.EditorControl,
                new SlimFormField("Description:", fldDescription),
                new SlimFormField("Environment:", ddlEnvironment)
                {
                    HelpText = "Selecting an environment for this credential will restrict its use to the specified environment. If selected, an error will be generated at run time if the environment in context does not match the selected environment.",
                    Visible = !this.SimplifiedView
                },
                new SlimFormField("Application:", ddlApplications)
                {
                    Visible = canManageGlobal,
                    HelpText = "Selecting an application for this credential will restrict its use to the specified application. If selected, an error will be generated at run time if the application in context does not match the selected application."
                },
                new SlimFormField("OtterScript usage:", chkAllowFunctionAccess)
                {
                    Visible = !this.SimplifiedView && canManageSecureValues,
                    HelpText = "This option should generally remain unchecked. The primary use case for enabling this option is integrating with third-party tools that only accept credentials as text, or other scenarios where access to clear text access is necessary such as writing out environment-restricted values to configuration files. "
                },
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(new ButtonLink(ViewSecureCredentialsPage.BuildUrl(this.CredentialId ?? 0), "Show Secret Fields...")) { Visible = this.CredentialId != null && canManageSecureValues },
                    postBackSave,
                    new CloseModalButtonLink()
                )
            );
        }
        /// <summary>
        /// The body is empty; the permission checks are the SecuredTaskRequired attribute and the
        /// CanPerformTask calls in CreateChildControls.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
