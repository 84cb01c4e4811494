/*
 * Renders a modal form for creating a group or editing an existing group's members. An empty
 * GroupName query argument means create mode, and a non-empty one means edit mode. The name is
 * checked on the server against reserved group names, reserved user names and existing users. On a
 * valid postback, the selected members are packed into an XML list and saved with the group name.
 * The user cache is then cleared and the modal closes.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI.WebControls;
using System.Xml.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Security;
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
    [ModalPage]
    [CanonicalUrl("/administration/security/built-in/edit-group")]
    internal sealed class CreateOrEditGroupPage : BuildMasterSimplePage
    {
        [QueryStringArgument(IsOptional = true)]
        public string GroupName { get; set; }

        /// <summary>
        /// groupName fills the optional GroupName query-string argument, and an empty value puts
        /// CreateChildControls into create mode.
        /// </summary>
        public static string BuildUrl(string groupName = null) => HttpArgumentProvider.BuildUrl<CreateOrEditGroupPage>(Arg(nameof(GroupName), groupName));

        protected override void CreateChildControls()
        {
            this.Title = string.IsNullOrEmpty(this.GroupName) ? "Create Group" : "Edit Group";            
            // One query supplies both lists: Users gives every selectable member, and UserGroups
            // gives the membership rows used to preselect tags.
            var users = DB.Users_GetUsers();

            var txtGroupName = new AhTextInput
            {
                Required = true,
                MaxLength = 250,
                Value = this.GroupName,
                ReadOnly = !string.IsNullOrEmpty(this.GroupName),
                ServerValidate = val =>
                {
                    // Comparisons ignore case, so if a user "Alice" exists, the name "alice" is
                    // still rejected.
                    if (GroupsPage.ReservedGroupNames.Contains(val, StringComparer.OrdinalIgnoreCase))
                        return new ValidationResults(false, "This group name is reserved.");

                    // Users are queried again at validation time rather than reusing the list
                    // loaded when the controls were built.
                    var names = UsersPage.ReservedUserNames.Concat(DB.Users_GetUsers().Users.Select(u => u.User_Name));
                    if (names.Contains(val, StringComparer.OrdinalIgnoreCase))
                        return new ValidationResults(false, "A group cannot have the same name as a user.");

                    return true;
                }
            };
            // In create mode GroupName is null, so string.Equals fails for every non-null group
            // name and no members are preselected.
            var txtUsers = new TagTextBox(users.Users.Select(u => u.User_Name), users.UserGroups.Where(g => string.Equals(g.Group_Name, this.GroupName, StringComparison.OrdinalIgnoreCase)).OrderBy(g => g.User_Name).Select(g => g.User_Name));

            var lbSave = new PostBackButtonLink(
                string.IsNullOrEmpty(this.GroupName) ? "Create Group" : "Save Changes",
                () =>
                {
                    if (!this.IsValid)
                        return;

                    // For example, selecting tags a and b produces
                    // <users><username>a</username><username>b</username></users> with no
                    // whitespace between elements.
                    var usersXml = new XElement("users", txtUsers.SelectedTags.Select(u => new XElement("username", u))).ToString(SaveOptions.DisableFormatting);
                    DB.Users_CreateOrUpdateGroup(txtGroupName.Value, usersXml);
                    // Runs only after the save, so cached user data is not reused after the
                    // membership changes.
                    WebUserContext.InvalidateCache();
                    this.CloseModalWindow();
                }
            );

            this.MainContent.Add(
                new SlimFormField("Group name:", txtGroupName),
                new SlimFormField("Members:", txtUsers),
                new ActionButtonContainer(
                    lbSave,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
