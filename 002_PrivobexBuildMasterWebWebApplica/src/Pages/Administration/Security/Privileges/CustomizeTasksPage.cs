/*
 * Lists security roles, shown to users as tasks, in a table sorted by role name. Each row links to
 * a modal edit page, shows the role's description or a fallback built from its task names, and
 * offers a delete action. Deleting goes through an Ajax call that removes the role, clears the
 * user-context cache, and refreshes the table.
 */
using System.Linq;
using System.Web;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Diagnostics;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using static Privobex.AH;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security.Privileges
{
    [Privobex.Security.SecuredTaskRequired(Privobex.Security.BuildMasterSecuredTask.AccessSecuritySettings)]
    [PageTitle("Customize Tasks")]
    [CanonicalUrl("/administration/security/customize-tasks")]
    internal sealed class CustomizeTasksPage : BuildMasterSimplePage
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<CustomizeTasksPage>();
        [AjaxMethod]
        private static void DeleteRole(int roleId)
        {
            DB.Security_DeleteRole(roleId);
            // Clearing the cache after the delete keeps cached privileges from still reflecting
            // the removed role.
            Privobex.Security.UserContext.InvalidateCache();
        }

        protected override void CreateChildControls()
        {
            var table = new StyledTable(
                new StyledTableHeaderRow("Task", "Description", new StyledTableHeaderCell { Width = 75 })
            )
            { ID = "tblRoles" };

            // One call returns both the role rows and the extended role-task rows that the query
            // below joins.
            var roles = DB.Security_GetRoles();

            // A group join, so a role with no task rows still appears with an empty Tasks list;
            // task names are sorted, e.g. "Deploy" and "Build" become "Build, Deploy".
            var rolesWithTasks = from r in roles.Roles
                                 join t in roles.RoleTasks_Extended on r.Role_Id equals t.Role_Id into roleTasks
                                 let Tasks = (from t in roleTasks orderby t.Task_Name select t.Task_Name).ToList()
                                 orderby r.Role_Name
                                 select new { r.Role_Id, r.Role_Name, r.Role_Description, Tasks };

            foreach (var role in rolesWithTasks)
            {
                table.Rows.Add(
                    new StyledTableRow(
                        new ModalHyperLink($"{CreateOrEditTaskPage.BuildUrl(role.Role_Id)}", role.Role_Name),
                        $"{CoalesceString(role.Role_Description, string.Join(", ", role.Tasks))}",
                        new Div(new ActionHyperLink(ActionHandlerDirective.Create<int>(DeleteRole, role.Role_Id)) {
                            Class = "icon delete",
                            UpdateOnClose = table,
                            ConfirmationMessage = $"Are you sure you want to delete the \"{role.Role_Name}\" task? Deleting a task may result in users becoming locked out of the system." ,
                        }) { Style = "text-align: right;" }
                ));
            }

            this.MainContent.Add(new Banner(
                new BannerSection(
                    new Breadcrumb
                    {
                        { "Administration", AdministrationOverviewPage.BuildUrl() },
                        { "Security", TasksPage.BuildUrl() }
                    },
                    new H1(Title)
                )
            ),
            new ContentContainer(
                table,
                new ActionButtonContainer(
                    new OpenModalButtonLink { InnerText = "Create Custom Task", Href = CreateOrEditTaskPage.BuildUrl() }
            ))
            );
        }
    }
}
