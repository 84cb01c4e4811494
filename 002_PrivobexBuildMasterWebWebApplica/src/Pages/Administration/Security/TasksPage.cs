/*
 * Renders a page listing each security role with the users and groups granted or denied it, split
 * by application group, application and environment scope, for the page's UserDirectoryId.
 * CreateTasksTable loads the privileges and builds one table row per scope, with the role's header
 * cell spanning all of them. It also returns the id of the first privilege giving Anonymous the
 * Administer role. AddMainContent uses that id to choose between a warning box with a remove
 * button and a note for the Free license, then adds the table and the action buttons. Each
 * principal chip has a delete button that calls the RemovePrivilege Ajax method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.UI;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security.Privileges;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.PageFree;
using W = Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security
{
    [SecuredTaskRequired(BuildMasterSecuredTask.ManagePrivileges)]
    [CanonicalUrl("/administration/security/tasks")]
    [PageTitle("Tasks - Security")]
    internal sealed class TasksPage : SecurityPageBase
    {
        public static string BuildUrl(int? userDirectoryId = null) => BuildUrlBase<TasksPage>(userDirectoryId);

        [Privobex.Web.Handlers.AjaxMethod]
        private static async Task RemovePrivilege(int privilegeId)
        {
            await DB.Security_RemovePrivilegeAsync(privilegeId);
            // The cache is cleared only after the awaited delete has finished.
            WebUserContext.InvalidateCache();
        }

        private Element CreatePrivilegeControl(Element updateOnClose, Privileges_Extended privilege)
        {
            // The chip is a span holding the principal name and a small delete button bound to
            // this privilege's id. The element passed in becomes UpdateOnClose, and
            // CreateTasksTable passes the whole table.
            var control = new W.Span(privilege.Principal_Name, new SmallDeleteActionButton(ActionHandlerDirective.CreateAsync<int>(RemovePrivilege, privilege.Privilege_Id)) { UpdateOnClose = updateOnClose });
            // Code "U" gets grey user styling. Any other principal type code gets purple group
            // styling.
            if (privilege.PrincipalType_Code == "U")
                control.Classes.AddRange(new[] { "button", "solid", "grey", "user", "default-hovered" });
            else
                control.Classes.AddRange(new[] { "button", "solid", "purple", "group", "default-hovered" });
            // Code "D" adds a "deny" class on top of the principal-type classes, so denials look
            // different from grants.
            if (privilege.PrivilegeType_Code == "D")
                control.Classes.Add("deny");

            return control;
        }
        private (StyledTable table, int? restrictAnonymous) CreateTasksTable()
        {
            var privilegeData = DB.Security_GetPrivileges(this.UserDirectoryId);
            // Each role's privileges are grouped by the string "group app environment". C#
            // concatenates null as an empty string, so a privilege with none of these names gets
            // the key "  " (two spaces). The check at 97 shows that key as "system".
            var data = DB.Security_GetRoles(true).Roles.Select(role => new
            {
                role = role,
                privs = privilegeData.Where(p => p.Role_Id == role.Role_Id).GroupBy(p => p.ApplicationGroup_Name + " " + p.Application_Name + " " + p.Environment_Name)
            })
            .Select(a => (
                roleId: a.role.Role_Id,
                roleName: a.role.Role_Name ?? $"(ID={a.role.Role_Id})",
                rolePrivs: a.privs
            ));

            // Only the first match is used. When there is none, the id is null and the warning box
            // stays hidden.
            var restrictAnonymousPriv = privilegeData.FirstOrDefault(p => p.Role_Name == "Administer" && p.Principal_Name == "Anonymous");
            var restrictAnonymousPrivilegeId = restrictAnonymousPriv?.Privilege_Id;

            var table = new StyledTable(new StyledTableHeaderRow("Task", "Scope", "Users & Groups"))
            {
                ID = "tblTasks"
            };

            foreach (var row in data)
            {
                var scopes = row.rolePrivs.ToList();
                var th = new StyledTableCell(row.roleName);
                // A role with no scope groups gets a single row whose message cell spans both the
                // Scope and the Users & Groups columns.
                if (scopes.Count == 0)
                {
                    table.Rows.Add(new StyledTableRow(th, new StyledTableCell(new W.I("No principals have permissions or restrictions for this task.")) { ColumnSpan = 2 }));
                }
                else
                {
                    // With 3 scopes, the header cell gets rowspan=3 and is added only to the first
                    // row, so the second and third rows hold just two cells each.
                    if (scopes.Count > 1)
                        th.Attributes.Add("rowspan", scopes.Count.ToString());
                    var firstScope = true;
                    foreach (var scoped in scopes)
                    {
                        var tr = new StyledTableRow();
                        table.Rows.Add(tr);

                        if (firstScope)
                        {
                            if (scopes.Count > 1)
                                tr.Class = "multi-scoped";

                            tr.Controls.Add(th);
                            firstScope = false;
                        }

                        if (string.IsNullOrWhiteSpace(scoped.Key))
                            tr.Controls.Add(new StyledTableCell(new W.I("system")));
                        else
                            tr.Controls.Add(new StyledTableCell(scoped.Key));
                        var scopeCell = new InlineButtonContainer { Small = true };
                        tr.Controls.Add(new StyledTableCell(scopeCell));

                        // Principals are ordered by type code, then by name, so a scope's chips
                        // keep a stable order.
                        foreach (var principal in scoped.OrderBy(p => p.PrincipalType_Code).ThenBy(p => p.Principal_Name))
                            scopeCell.Controls.Add(this.CreatePrivilegeControl(table, principal));
                    }
                }
            }

            return (table, restrictAnonymousPrivilegeId);
        }

        protected override void AddMainContent(ContentContainer mainContent)
        {
            var (table, restrictAnonymousPrivilegeId) = this.CreateTasksTable();

            // The Free-license note is shown only when the Anonymous warning is not.
            mainContent.Controls.Add(
                new InfoBox(
                    new W.P(new W.B("The Anonymous user has been granted Administer access."), "  While this is the default, \"out of the box\" configuration for on-premise installations of BuildMaster, this is intended for demonstration purposes only", " and you should adjust the below configuration to properly secure your instance."),
                    new ActionButtonContainer(new ActionButtonLink(ActionHandlerDirective.CreateAsync<int>(RemovePrivilege, restrictAnonymousPrivilegeId.GetValueOrDefault()), "Remove Anonymous Access") { RefreshOnClose = true })
                )
                {
                    // When no id exists, the remove button would receive 0 from GetValueOrDefault,
                    // but the box is hidden in that case.
                    Visible = restrictAnonymousPrivilegeId.HasValue,
                    BoxType = InfoBoxType.Error
                },
                new InfoBox(new W.P("All authenticated users in BuildMaster Free Edition always have full administrator access regardless of any permissions restricted or granted below."))
                {
                    Visible = !restrictAnonymousPrivilegeId.HasValue && Privobex.BuildMaster.Licensing.LicensingInformation.Current.LicenseKey.LicenseType == Privobex.Licensing.BuildMasterLicenseType.Free,
                    BoxType = InfoBoxType.Information
                },
                table,
                new ActionButtonContainer(
                    this.CreateTestPrivilegesButton(),
                    new ButtonLink(CustomizeTasksPage.BuildUrl(), "Customize Tasks") { Class = "button solid grey" },
                    new OpenModalButtonLink(AddPrivilegePage.BuildUrl(true, this.UserDirectoryId), "Add Restriction") { Class = "button solid red", UpdateOnClose = table },
                    new OpenModalButtonLink(AddPrivilegePage.BuildUrl(false, this.UserDirectoryId), "Add Permission") { Class = "button solid blue", UpdateOnClose = table }
                )
            );
        }

        protected override void AddSideBySideResources()
        {
            // The stylesheet path is given literally and is not derived from the page's URL.
            this.IncludeClientResource(new Privobex.Web.ClientResources.StylesheetResource("/pages/administration/security/taskspage.cs.css"));
        }
    }
}
