/*
 * Builds a modal form where the signed-in user changes their own password, but only when the
 * account comes from the built-in directory, either directly or as the built-in member of a hybrid
 * directory. For anyone else it shows an error and builds nothing more. The form checks the
 * current password on the server against the current user directory and requires the confirmation
 * to equal the new password. A valid post-back writes the new password through
 * BuiltInDirectory.SetPassword and closes the modal.
 */
using System.IO;
using Privobex.BuildMaster.Extensibility.UserDirectories;
using Privobex.Extensions.UserDirectories;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.Diagnostics;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security.BuiltIn
{
    [ModalPage]
    [PageTitle("Change Password")]
    [CanonicalUrl("/administration/security/built-in/change-password")]
    internal sealed class ChangePasswordPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ChangePasswordPage>();
        protected override void CreateChildControls()
        {
            // Stays false unless one of the two directory checks passes; with no user context
            // available, neither check runs, so the page shows the error.
            var hasPermissions = false;

            if (WebUserContext.IsAvailable)
            {
                if (WebUserContext.CurrentUserDirectory is BuiltInDirectory)
                {
                    hasPermissions = true;
                }
                else
                {
                    // With a hybrid directory the user info is a wrapper that records which member
                    // directory the account came from, and only accounts from the built-in member
                    // qualify.
                    if (WebUserContext.UserInfo is HybridUserDirectory.UserWrapper userWrapper && userWrapper.Directory is BuiltInDirectory)
                    {
                        hasPermissions = true;
                    }
                }
            }

            if (!hasPermissions)
            {
                this.MainContent.Add(InfoBox.Error(new P("You can only change your password while logged in and when using the built-in user directory.")) );
                // Returning here means no inputs or button are added, so a user who fails the
                // check has nothing to submit.
                return;
            }

            // The name is captured once and used both as the read-only field value and by the
            // current-password validator below.
            var userName = WebUserContext.UserInfo.Name;
            var txtUserName = new AhTextInput
            {
                Required = true,
                MaxLength = 250,
                Value = userName,
                ReadOnly = true
            };
            var txtCurrentPassword = new AhPasswordInput
            {
                Required = true,
                ValueValidationMessage = "invalid current password"
            };

            // Passes only when looking up the captured user name with the typed value returns a
            // user; a null result shows "invalid current password".
            txtCurrentPassword.ServerValidate = (val) => User.CurrentUserDirectory.TryGetAndValidateUser(userName, val) != null;

            var txtNewPassword = new AhPasswordInput
            {
                Required = true
            };
            var txtConfirmNewPassword = new AhPasswordInput
            {
                Required = true,
                ValueValidationMessage = "does not match"
            };
            // Ordinary string equality against the new password field, so "abc" and "ABC" do not
            // match and show "does not match".
            txtConfirmNewPassword.ServerValidate = (val) => val == txtNewPassword.PasswordValue;

            var btnChangePassword = new PostBackButtonLink
            {
                InnerText = "Change Password",
                Click = () =>
                {
                    // IsValid reflects the Required and ServerValidate checks of every input; if
                    // any fails, the modal stays open and the password is not changed.
                    if (!this.IsValid)
                        return;

                    BuiltInDirectory.SetPassword(WebUserContext.UserInfo.Name, txtNewPassword.PasswordValue);

                    this.CloseModalWindow();
                }
            };

            this.MainContent.Add(
                new SlimFormField("User name:", txtUserName),
                new SlimFormField("Current password:", txtCurrentPassword),
                new SlimFormField("New password:", txtNewPassword),
                new SlimFormField("Confirm password:", txtConfirmNewPassword),
                new ActionButtonContainer(btnChangePassword,
                    new CloseModalButtonLink())
            );
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
