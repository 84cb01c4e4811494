/*
 * Lists the users of the built-in directory with their display names, group memberships and a
 * delete action, and for other directories shows a notice instead. AddMainContent chooses the view
 * by directory type. Only the built-in branch calls CreateUsersTable, which joins the users from
 * DB with their membership rows. The edit links, the delete buttons and the Create User button all
 * name the table as UpdateOnClose, so it is rebuilt when they close. This class holds the reserved
 * pseudo-user names. Every listed user is checked against them and against the reserved group
 * names in GroupsPage.
 */
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security.BuiltIn;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using Privobex.Extensions.UserDirectories;
using Privobex.BuildMaster.Extensibility.UserDirectories;
using Privobex.Extensibility.UserDirectories;
using System;
using System.Reflection;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security
{
    [SecuredTaskRequired(BuildMasterSecuredTask.AdministrateUsers)]
    [CanonicalUrl("/administration/security/users")]
    [PageTitle("Users - Security")]
    internal sealed class UsersPage : SecurityPageBase
    {
        /// <summary>
        /// Also read by GroupsPage, which flags groups named like these pseudo-users. Because the
        /// property is static, the array is built once per type.
        /// </summary>
        internal static IEnumerable<string> ReservedUserNames { get; } = new[] { Privobex.Extensibility.UserDirectories.UserDirectory.AnonymousUser.Name, Privobex.Extensibility.UserDirectories.UserDirectory.ApiKeyUser.Name };

        [AjaxMethod]
        private static void DeleteUser(string userName)
        {
            // Deletes by user name. Each row's delete button binds this method to that row's user.
            DB.Users_DeleteUser(userName);
        }
        public static string BuildUrl(int? userDirectoryId = null)
        {
            return BuildUrlBase<UsersPage>(userDirectoryId);
        }

        private static StyledTable CreateUsersTable()
        {
            var raw = DB.Users_GetUsers();
            var users = raw.Users;
            var allUserGroups = raw.UserGroups;

            // GroupJoin keeps every user, even one with no membership rows, and such a user gets
            // an empty Groups list. Users and each user's groups are sorted by name. For example,
            // a user in "dev" and "admin" gets Groups = [admin, dev].
            var userList = from u in users.GroupJoin(allUserGroups, u => u.User_Name, g => g.User_Name, (u, userGroups) => new { u, userGroups })
                           orderby u.u.User_Name
                           select new { u.u.User_Name, u.u.Display_Name, Groups = u.userGroups.OrderBy(g => g.Group_Name).Select(g => g.Group_Name).ToList() };

            var tblUsers = new StyledTable(
                new StyledTableHeaderRow(
                    "Name",
                    "Display Name",
                    new StyledTableHeaderCell("Member Of") { Width = 350 },
                    new StyledTableHeaderCell() { Width = 50 }
                )
            ) { ID = "tblUsers" };

            foreach (var u in userList)
            {
                // The name link opens this user's edit dialog, and the table refreshes when the
                // dialog closes.
                var userNameCell = new StyledTableCell(new ModalHyperLink(CreateOrEditUserPage.BuildUrl(u.User_Name), u.User_Name) { UpdateOnClose = tblUsers });

                // The comparison ignores case, so any letter-case variant of a reserved
                // pseudo-user name gets the warning.
                if (ReservedUserNames.Contains(u.User_Name, StringComparer.OrdinalIgnoreCase))
                {
                    userNameCell.Controls.Add(InfoBox.Warning("This user name is reserved for an internal pseudo-user. The hard-coded behavior of the internal user will take precedence."));
                }
                // A user whose name matches a reserved group name, ignoring case, gets an error
                // box as well.
                if (GroupsPage.ReservedGroupNames.Contains(u.User_Name, StringComparer.OrdinalIgnoreCase))
                {
                    userNameCell.Controls.Add(InfoBox.Error("This is a reserved group name. A user with this name may cause hard-to-diagnose issues."));
                }

                // A null display name becomes an empty cell. Group buttons are listed without
                // separators, unlike the comma-joined member list on GroupsPage. The delete button
                // carries this row's user name and a confirmation message naming the user.
                tblUsers.Rows.Add(
                    new StyledTableRow(
                        userNameCell,
                        u.Display_Name ?? "",
                        new InlineButtonContainer(
                            u.Groups.Count > 0
                            ? (object)u.Groups.Select(g => new UserGroupButtonLink(g))
                            : new I("none")
                        )
                        {
                            Small = true
                        },
                        new ActionButtonContainer(
                            new SmallDeleteActionButton(ActionHandlerDirective.Create<string>(DeleteUser, u.User_Name), "Are you sure you want to delete the user " + u.User_Name + "?")
                            {
                                UpdateOnClose = tblUsers
                            }
                        )
                    )
                );
            }

            return tblUsers;
        }

        protected override void AddMainContent(ContentContainer mainContent)
        {
            StyledTable tblUsers;
            // Only the built-in directory is edited here. Hybrid and other directories get a
            // notice and the test-privileges button.
            if (this.UserDirectory is BuiltInDirectory)
            {
                tblUsers = CreateUsersTable();
                mainContent.Controls.Add(
                    tblUsers,
                    new ActionButtonContainer(
                        this.CreateTestPrivilegesButton(),
                        new OpenModalButtonLink(CreateOrEditUserPage.BuildUrl(), "Create User")
                        {
                            UpdateOnClose = tblUsers
                        }
                    )
                );
            }
            else if (this.UserDirectory is HybridUserDirectory)
            {
                mainContent.Controls.Add(
                    this.CreateHybridDirectoryNotice(),
                    new ActionButtonContainer(
                        this.CreateTestPrivilegesButton()
                    )
                );
            }
            else
            {
                // Uses the directory class's DisplayNameAttribute when present, otherwise the
                // type's simple name.
                var directoryDisplayName = this.UserDirectory.GetType().GetCustomAttribute<System.ComponentModel.DisplayNameAttribute>()?.DisplayName ?? this.UserDirectory.GetType().Name;

                mainContent.Controls.Add(
                    this.CreateDirectoryNotice(directoryDisplayName),
                    new ActionButtonContainer(
                        this.CreateTestPrivilegesButton()
                    )
                );
            }
        }
    }
}
