/*
 * Lists the groups of the built-in user directory with their members and a delete action, and for
 * any other directory shows a notice instead. AddMainContent picks the view from the directory's
 * type. Only the built-in case calls CreateGroupsTable, which reads users, memberships and groups
 * from DB and builds one row per group. The member links, the delete buttons and the Create Group
 * button all name the table as UpdateOnClose, so closing any of them refreshes it. The
 * reserved-name lists here and in UsersPage are checked against each other, so a clash between a
 * user name and a group name is flagged in both tables.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.UserDirectories;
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

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security
{
    [SecuredTaskRequired(BuildMasterSecuredTask.AdministrateUsers)]
    [CanonicalUrl("/administration/security/groups")]
    [PageTitle("Groups - Security")]
    internal sealed class GroupsPage : SecurityPageBase
    {
        /// <summary>
        /// Static and read-only, so it is built once per type and shared with UsersPage, which
        /// flags users named like these groups.
        /// </summary>
        internal static IEnumerable<string> ReservedGroupNames { get; } = new[] { Privobex.Extensibility.UserDirectories.UserDirectory.EveryoneGroup.Name, Privobex.Extensibility.UserDirectories.UserDirectory.AuthenticatedGroup.Name };

        public static string BuildUrl(int? userDirectoryId)
        {
            return BuildUrlBase<GroupsPage>(userDirectoryId);
        }

        [AjaxMethod]
        private static void DeleteGroup(string groupName)
        {
            // Removes the group by name. Each row's delete button binds this method to that row's
            // group name.
            DB.Users_DeleteGroup(groupName);
        }
        private static StyledTable CreateGroupsTable()
        {
            var raw = DB.Users_GetUsers();
            var users = raw.Users;
            var userGroups = raw.UserGroups;

            // GroupJoin keeps every group returned by Users_GetGroups, and a group with no
            // membership rows gets an empty Users list. Membership rows whose group name is not
            // among those groups are dropped. Groups and each group's members are sorted by name.
            var groups = from g in DB.Users_GetGroups().GroupJoin(userGroups, g => g.Group_Name, u => u.Group_Name, (g, groupUsers) => new { g, groupUsers })
                         orderby g.g.Group_Name
                         select new
                         {
                             g.g.Group_Name,
                             Users = g.groupUsers.OrderBy(u => u.User_Name).Select(u => u.User_Name).ToList()
                         };

            var tblGroups = new StyledTable(
                new StyledTableHeaderRow(
                    "Name",
                    new StyledTableHeaderCell("Members") { Width = 350 },
                    new StyledTableHeaderCell() { Width = 50 }
                )
            ) { ID = "tblGroups" };

            foreach (var g in groups)
            {
                // The name is shown as a group button, and any reserved-name notes below are added
                // to the same cell.
                var groupNameCell = new StyledTableCell(new InlineButtonContainer(new UserGroupButtonLink(g.Group_Name)) { Small = true });

                // The comparison ignores case, so a group name that differs from a reserved
                // pseudo-user name only in letter case still gets the warning.
                if (UsersPage.ReservedUserNames.Contains(g.Group_Name, StringComparer.OrdinalIgnoreCase))
                {
                    groupNameCell.Controls.Add(InfoBox.Warning("This group name is reserved for an internal pseudo-group. The hard-coded behavior of the internal group will take precedence."));
                }
                // An error box is added when the group name matches one of this page's reserved
                // group names, again ignoring case.
                if (ReservedGroupNames.Contains(g.Group_Name, StringComparer.OrdinalIgnoreCase))
                {
                    groupNameCell.Controls.Add(InfoBox.Error("This is a reserved user name. A group with this name may cause hard-to-diagnose issues."));
                }

                // Members [ann, bob] become two edit-user links with a ", " literal placed between
                // them by Interleave. An empty list shows an italic "none" instead. The cast to
                // object gives both branches of the conditional one type.
                tblGroups.Rows.Add(
                    new StyledTableRow(
                        groupNameCell,
                        new InlineButtonContainer(
                            g.Users.Count > 0
                            ? (object)g.Users.Select(un => new ModalHyperLink(CreateOrEditUserPage.BuildUrl(un), un) { UpdateOnClose = tblGroups }).Interleave(() => new LiteralHtml(", "))
                            : new I("none")
                        )
                        {
                            Small = true
                        },
                        new ActionButtonContainer(
                            new SmallDeleteActionButton(ActionHandlerDirective.Create<string>(DeleteGroup, g.Group_Name), "Are you sure you want to delete the " + g.Group_Name + " group? This may impact members' privileges.")
                            {
                                UpdateOnClose = tblGroups
                            }
                        )
                    )
                );
            }

            return tblGroups;
        }

        protected override void AddMainContent(ContentContainer mainContent)
        {
            StyledTable tblGroups;
            // Only the built-in directory gets the editable table and the Create Group button.
            // Hybrid and all other directories get a notice plus the test-privileges button.
            if (UserDirectory is BuiltInDirectory)
            {
                tblGroups = CreateGroupsTable();
                mainContent.Controls.Add(
                    tblGroups,
                    new ActionButtonContainer(
                        this.CreateTestPrivilegesButton(),
                        new OpenModalButtonLink(CreateOrEditGroupPage.BuildUrl(), "Create Group")
                        {
                            UpdateOnClose = tblGroups
                        }
                    )
                );
            }
            else if (UserDirectory is HybridUserDirectory)
            {
                mainContent.Controls.Add(
                    CreateHybridDirectoryNotice(),
                    new ActionButtonContainer(
                        this.CreateTestPrivilegesButton()
                    )
                );
            }
            else
            {
                // Falls back to the type's simple name when the directory class has no
                // DisplayNameAttribute.
                var directoryDisplayName = UserDirectory.GetType().GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? UserDirectory.GetType().Name;

                mainContent.Controls.Add(
                    CreateDirectoryNotice(directoryDisplayName),
                    new ActionButtonContainer(
                        this.CreateTestPrivilegesButton()
                    )
                );
            }
        }
    }
}
