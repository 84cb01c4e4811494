/*
 * Renders a modal form for creating a built-in user or editing an existing one, chosen by whether
 * the Username query argument is empty. In edit mode the user row and its group rows are loaded
 * first, and a null user stands for create mode throughout the page. On a valid postback, one
 * transaction first ensures each selected group exists and then creates or updates the user with
 * the groups as XML. A password, if one was entered, is set after the commit. The user cache is
 * then cleared and the modal closes.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.UserDirectories;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Security;
using Privobex.Data;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Security;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security.BuiltIn
{
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageAccounts)]
    [ModalPage, CanonicalUrl("/administration/security/built-in/create-user")]
    internal class CreateOrEditUserPage : BuildMasterSimplePage
    {
        public static string BuildUrl(string username = null) => HttpArgumentProvider.BuildUrl<CreateOrEditUserPage>(Arg(nameof(Username), username));

        [QueryStringArgument(IsOptional = true)]
        public string Username { get; set; }

        protected override void CreateChildControls()
        {
            // user stays null in create mode, and null checks on it drive the title, required
            // flags, visibility and button label below.
            Privobex.BuildMaster.Data.Tables.Users user = null;
            System.Collections.Generic.IEnumerable<Privobex.BuildMaster.Data.Tables.UserGroups> userGroups = null;
            this.Title = string.IsNullOrEmpty(this.Username) ? "Create User" : "Edit User";
            if (!string.IsNullOrEmpty(this.Username))
            {
                var reply = DB.Users_GetUser(this.Username);
                // Single throws if the reply holds no row or more than one, so an unknown username
                // fails while the page is being built.
                user = reply.Users.Single();
                userGroups = reply.UserGroups;
            }
            // Materialized once because it only supplies the tag choices.
            var groups = DB.Users_GetGroups().ToList();

            var txtUsername = new AhTextInput
            {
                Required = true,
                MaxLength = 250,
                Value = user?.User_Name,
                Visible = user == null,
                ServerValidate = name =>
                {
                    if (UsersPage.ReservedUserNames.Contains(name, StringComparer.OrdinalIgnoreCase))
                        return new ValidationResults(false, "This user name is reserved.");

                    var names = GroupsPage.ReservedGroupNames.Concat(DB.Users_GetGroups().Select(g => g.Group_Name));
                    if (names.Contains(name, StringComparer.OrdinalIgnoreCase))
                        return new ValidationResults(false, "A user cannot have the same name as a group.");

                    return new ValidationResults(true);
                }
            };
            // Required only when creating; in edit mode an empty field keeps the current password,
            // because SetPassword is skipped when the value is empty.
            var txtPassword = new AhTextInput
            {
                Required = user == null,
                Placeholder = "unchanged"
            };
            var txtDisplayName = new AhTextInput
            {
                Required = true,
                MaxLength = 250,
                Value = user?.Display_Name
            };
            var txtEmailAddress = new AhTextInput
            {
                MaxLength = 250,
                Value = user?.Email_Address
            };
            // AllowTagCreation lets the user type group names that do not exist yet. In create
            // mode userGroups is null, so nothing is preselected.
            var txtGroups = new TagTextBox(groups.Select(g => g.Group_Name), userGroups?.Select(ug => ug.Group_Name)) { ID = "txtGroups", AllowTagCreation = true };

            var lbSave = new PostBackButtonLink(
                user == null ? "Create User" : "Save Changes",
                () =>
                {
                    if (!this.IsValid)
                        return;

                    using (var context = new DB.Context())
                    {
                        // Group creation and the user update commit together, so a failure in the
                        // middle leaves neither applied.
                        context.BeginTransaction();
                        var tags = txtGroups.SelectedTags;
                        foreach (var tag in tags)
                        {
                            // Each selected tag is created or updated before the user row
                            // references it, which is what lets newly typed group names work.
                            context.Users_CreateOrUpdateGroup(tag, null);
                        }
                        context.Users_CreateOrUpdateUser(
                            txtUsername.Value, 
                            txtDisplayName.Value,
                            txtEmailAddress.Value,
                            new System.Xml.Linq.XDocument(
                                new System.Xml.Linq.XElement(
                                    "groups",
                                    from g in txtGroups.SelectedTags
                                    select new System.Xml.Linq.XElement("group",g)
                                )                   
                            ).ToString(System.Xml.Linq.SaveOptions.DisableFormatting),
                            false
                        );
                        context.CommitTransaction();

                        // The password is set after the commit and outside the transaction, so it
                        // is not rolled back together with the user data.
                        if (!string.IsNullOrEmpty(txtPassword.Value))
                        {
                            BuiltInDirectory.SetPassword(txtUsername.Value, txtPassword.Value);
                        }
                    }

                    WebUserContext.InvalidateCache();
                    this.CloseModalWindow(false);
                }
            );

            this.MainContent.Add(
                new SlimFormField("User name:", new object[] { txtUsername, new LiteralHtml(user?.User_Name, true) { Visible = user != null }}),
                new SlimFormField("Password:", txtPassword),
                new SlimFormField("Display name:", txtDisplayName),
                new SlimFormField("Email address:", txtEmailAddress),
                new SlimFormField("Groups:", txtGroups),
                new ActionButtonContainer(
                    lbSave,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
