/*
 * Modal page that switches the web application's active user directory to the one named by the
 * DirectoryId query argument. It stops with an error in three cases: the directory cannot be built
 * from its row, the license lacks the Ldap flag and the directory is not the built-in one, or no
 * privileges exist for that directory. Otherwise it asks for credentials. On postback it validates
 * them against the target directory and checks, using that directory's privileges, that the user
 * has ManagePrivileges. It then writes the new directory id to config, turns off integrated
 * authentication, signs out and shuts the hosting environment down.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using System.Web.Security;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Licensing;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security.Privileges;
using Privobex.Licensing;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Controls.Layout;
using Privobex.Diagnostics;
using W = Privobex.Web.Controls.SimpleHtml;
using Privobex.Extensibility.UserDirectories;
using Privobex.BuildMaster.Web.WebApplication.Pages;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security.UserDirectories
{
    [SecuredTaskRequired(BuildMasterSecuredTask.ManagePrivileges)]
    [ModalPage]
    [CanonicalUrl("/administration/security/change-directory")]
    internal sealed class ChangeUserDirectoryPage : BuildMasterSimplePage
    {
        private const BuildMasterLicenseType FreeLicenseType = BuildMasterLicenseType.Free;

        /// <summary>
        /// Shown in the error message as a way to recover when a directory cannot be loaded.
        /// </summary>
        internal const string ResetCommand = "bmservice.exe resetadminpassword";

        [QueryStringArgument]
        public int DirectoryId { get; set; }

        public static string BuildUrl(int directoryId) => HttpArgumentProvider.BuildUrl<ChangeUserDirectoryPage>(Arg("DirectoryId", directoryId));

        protected override void CreateChildControls()
        {
            // Both rows come from the same directory list. The current one is the directory in
            // BuildMasterConfig.Web.UserDirectoryId, and FirstOrDefault yields null when an id has
            // no row.
            var targetDirectoryRow = DB.UserDirectories_GetDirectories().FirstOrDefault(d => d.UserDirectory_Id == this.DirectoryId);
            var curentDirectoryRow = DB.UserDirectories_GetDirectories().FirstOrDefault(d => d.UserDirectory_Id == BuildMasterConfig.Web.UserDirectoryId);

            UserDirectory directory;
            try
            {
                // Any exception here shows the message and a close button, and the method returns
                // before the form is built.
                directory = Factory.CreateUserDirectory(targetDirectoryRow);
            }
            catch (Exception ex)
            {
                this.MainContent.Add(InfoBox.Error(
                    new W.P("There was an error deserializing this user directory. This is likely because its containing extension is not loaded, or it is misconfigured. ", "User directories and the default Admin account can be reset by running: " + ResetCommand),
                    new W.P("The underlying error was: ", ex.Message)),
                    new ActionButtonContainer(new CloseModalButtonLink()));
                return;
            }

            // A license without the Ldap flag counts as free or evaluation, and only
            // BuiltInDirectory may be chosen under it.
            var isFreeOrEval = !LicensingInformation.Current.LicenseKey.Ldap;

            this.Title = "Switch to " + targetDirectoryRow.UserDirectory_Name + " Directory";

            if (isFreeOrEval && !(directory is Privobex.BuildMaster.Extensibility.UserDirectories.BuiltInDirectory))
            {
                this.MainContent.Add(InfoBox.Error(new W.P("The Express (free) edition only supports using the built-in user directory.")), new ActionButtonContainer(new CloseModalButtonLink()));
                return;
            }

            // check if any privileges are assigned with directory
            if (!DB.Security_GetPrivileges(this.DirectoryId).Any())
            {
                // The link opens TasksPage filtered to the target directory in the top frame,
                // outside the modal.
                this.MainContent.Add(InfoBox.Error(
                    new W.P("There are no privileges assigned for the specified user directory."),
                    new W.P("Go to the ", new W.A(TasksPage.BuildUrl(this.DirectoryId), "assign privileges") { Target = "_top" }, " page to add some.")
                ), new ActionButtonContainer(new ButtonLink(SelectUserDirectoryPage.BuildUrl(), "Back")));

                return;
            }

            var txtUserName = new AhTextInput { Required = true };
            var txtPassword = new AhPasswordInput { Required = true };
            var ctlErrorBox = new InfoBox(InfoBoxType.Error) { Visible = false };

            // The lambda runs on postback and captures the directory object and both inputs built
            // on this request.
            var btnSave = new PostBackButtonLink("Switch to " + targetDirectoryRow.UserDirectory_Name, () =>
            {
                var credUser = directory.TryGetAndValidateUser(txtUserName.Value, txtPassword.PasswordValue);

                // A null user means the credentials failed. The hidden error box is made visible
                // and the message is added to it.
                if (credUser == null)
                {
                    ctlErrorBox.Visible = true;
                    ctlErrorBox.Controls.Add(new LiteralHtml("Invalid credentials. The user name or password is incorrect."));
                    return;
                }

                // The checker is built for the target directory, not the current one, so the check
                // uses the privileges that will apply after the switch.
                var taskChecker = TaskChecker.Create(this.DirectoryId);

                // checks that the user has the ManagePrivileges task
                var task = new ScopedTask(BuildMasterSecuredTask.ManagePrivileges, null, null, null);
                // A result of zero or less is treated as the user lacking the task.
                if (taskChecker.FindPrivilege(credUser, ref task) <= 0)
                {
                    ctlErrorBox.Visible = true;
                    ctlErrorBox.Controls.Add(new LiteralHtml("User " + credUser.Name + " does not have permission to perform the the " + BuildMasterSecuredTasks.GetName((int)BuildMasterSecuredTask.ManagePrivileges) + " task.", true));
                    return;
                }

                // The config is written before sign-out and shutdown, so the restarted application
                // domain reads the new directory id. The user is signed out because the old
                // session belongs to the previous directory.
                BuildMasterConfig.Web.UserDirectoryId = this.DirectoryId;
                BuildMasterConfig.Web.IntegratedAuthenticationEnabled = false;
                this.CloseModalWindow(true);
                FormsAuthentication.SignOut();
                HostingEnvironment.InitiateShutdown();
            });

            // The warning names the current directory, which will no longer accept sign-ins after
            // the switch.
            this.MainContent.Add(InfoBox.Warning(
                new W.P("When you change user directories, you will no longer be able to sign in using the current directory (" + curentDirectoryRow.UserDirectory_Name + "). Provide credentials for an account in the new directory that has the " + BuildMasterSecuredTasks.GetName((int)BuildMasterSecuredTask.ManagePrivileges) + " task to proceed."),
                new W.P("To configure privileges for this directory, go to the ", new W.A(TasksPage.BuildUrl(this.DirectoryId), "assign privileges") { Target = "_top" }, " page.")
            ),
            new SlimFormField("User name:", txtUserName),
            new SlimFormField("Password:", txtPassword),
            ctlErrorBox,
            new ActionButtonContainer(btnSave, new CloseModalButtonLink()));
        }
    }
}
