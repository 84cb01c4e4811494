/*
 * Builds an application's permissions page. It shows a table of every role that can be scoped to
 * an application, split into rows by group, application and environment scope, with a deletable
 * button for each user or group privilege. Privileges come from the configured user directory and
 * are filtered to the current application. Each delete button calls RemovePrivilege, which
 * re-checks the caller's rights against the privilege's own application, deletes the record and
 * then clears the user cache. The table is also the element updated when either add modal closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Licensing;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.BuildMaster.Web.Security;
using Privobex.Data;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using BuildMasterConfig = Privobex.BuildMaster.BuildMasterConfig;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Settings
{
    [ApplicationCanonicalUrl("/privileges")]
    [PageTitle("Permissions")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ApplicationManagePermissions)]
    internal sealed class ApplicationTasksPage : ApplicationSettingsPageBase
    {
        protected override ApplicationSettingsTabs.SelectedTab Tab => ApplicationSettingsTabs.SelectedTab.Permissions;

        public static string BuildUrl(int applicationId) => BuildBaseUrl<ApplicationTasksPage>(applicationId);

        /// <summary>
        /// Directory whose privileges are listed and deleted; the ajax method reads the same
        /// setting statically because it has no page instance.
        /// </summary>
        public int UserDirectoryId => BuildMasterConfig.Web.UserDirectoryId;

        /// <summary>
        /// The task check is done here by hand, against the application stored on the privilege
        /// rather than the page's. So the privilege must be looked up first: an unknown ID gives a
        /// 404, and one with no application is refused before anything is deleted.
        /// </summary>
        [ForceManualTaskValidation]
        [AjaxMethod]
        private static async Task RemovePrivilege(int privilegeId)
        {
            using (var db = new DB.Context())
            {
                var privileges = await db.Security_GetPrivilegesAsync(BuildMasterConfig.Web.UserDirectoryId);
                var privilege = privileges.FirstOrDefault(p => p.Privilege_Id == privilegeId);

                if (privilege == null)
                    throw new HttpException(404, "Privilege does not exist, it may have been deleted. Please refresh the page.");

                if (privilege.Application_Id == null)
                    throw new System.Security.SecurityException($"Specified privilege (ID={privilege.Privilege_Id}) not associated with an application.");

                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.ApplicationManagePermissions, applicationId: privilege.Application_Id.Value);

                await db.Security_RemovePrivilegeAsync(privilegeId);
            }

            // Runs only after a successful delete, because any exception above skips it. Cached
            // permissions then reflect the removal.
            WebUserContext.InvalidateCache();
        }

        /// <summary>
        /// Each badge carries its own delete button; passing the table as updateOnClose makes the
        /// whole table re-render after a removal.
        /// </summary>
        private Element CreatePrivilegeControl(Element updateOnClose, Privileges_Extended privilege)
        {
            var circle = new Span(
                // Note: if a username is taken out of AD, it might still have a privilege record but
                // won't have a username associated (only the user ID)
                privilege.Principal_Name,
                new SmallDeleteActionButton(
                    ActionHandlerDirective.CreateAsync<int>(RemovePrivilege, privilege.Privilege_Id)
                )
                { UpdateOnClose = updateOnClose }
            );

            // Principal type code "U" is styled as a grey user badge; any other code becomes a
            // purple group badge.
            if (privilege.PrincipalType_Code == "U")
                circle.Classes.AddRange("button", "solid", "grey", "user", "default-hovered");
            else
                circle.Classes.AddRange("button", "solid", "purple", "group", "default-hovered");

            // Privilege type code "D" adds the deny class; other codes keep the plain styling.
            if (privilege.PrivilegeType_Code == "D")
                circle.Classes.Add("deny");

            return circle;

        }

        private StyledTable CreateTasksTable()
        {
            // Security_GetPrivileges is called once, but this Where is lazy, so the filter is
            // re-applied each time a role's grouping below is enumerated.
            var allAppPrivileges = DB.Context.Default.Security_GetPrivileges(UserDirectoryId).Where(p => p.Application_Id == this.ApplicationId);
            // Only roles marked application-scopeable get rows. Each role's privileges are grouped
            // by one key joining group, application and environment names with spaces: group null,
            // application "Web", environment "Prod" gives " Web Prod".
            var allRoles = from role in DB.Security_GetRoles(YNIndicator.Yes).Roles
                           where role.Application_Scopeable_Indicator == YNIndicator.Yes
                           select new 
                           {
                               role, 
                               rolePrivs = from p in allAppPrivileges 
                                           where p.Role_Id == role.Role_Id
                                           group p by $"{p.ApplicationGroup_Name} {p.Application_Name} {p.Environment_Name}" into scopedPrivs
                                           select scopedPrivs
                           };
            var roles = from a in allRoles
                        select new
                        {
                            RoleId = a.role.Role_Id,
                            RoleName = a.role.Role_Name ?? $"(ID={a.role.Role_Id})",
                            Scopes = a.rolePrivs
                        };

            var table = new StyledTable(new StyledTableHeaderRow("Task", "Environment", "Users & Groups")) { ID = "tblTasks" };
            foreach (var role in roles)
            {
                // Materialized once, so the count checks and the loop share one enumeration of the
                // grouping.
                var scopes = role.Scopes.ToList();
                var firstCell = new StyledTableCell(role.RoleName);

                // A role with no privileges here still gets one row, with the message spanning the
                // Environment and Users & Groups columns.
                if (scopes.Count == 0)
                {
                    table.Rows.Add(
                        new StyledTableRow(
                            firstCell,
                            new StyledTableCell(new I("No principals have application-level permissions or restrictions for this task."))
                            { ColumnSpan = 2 }
                        )
                    );
                }
                else
                {
                    // The role cell is added only to the first scope row. With 3 scopes it gets
                    // rowspan="3", and rows two and three carry just their two cells.
                    if (scopes.Count > 1)
                        firstCell.Attributes.Add("rowspan", scopes.Count.ToString());

                    bool first = true;
                    foreach (var scope in scopes)
                    {
                        var row = new StyledTableRow();
                        table.Rows.Add(row);
                        // Only the first row of a multi-row role is marked multi-scoped; later
                        // rows have no class.
                        if (first)
                        {
                            //NB-2197
                            if (scopes.Count > 1)
                                row.Class = "multi-scoped";
                            row.Controls.Add(firstCell);
                            first = false;
                        }

                        // When every name in the key is null, the key is just two spaces, which
                        // counts as whitespace and is shown as "system".
                        if (string.IsNullOrWhiteSpace(scope.Key))
                            row.Controls.Add(new StyledTableCell(new I("system")));
                        else
                            row.Controls.Add(new StyledTableCell(scope.Key));

                        var buttonContainer = new InlineButtonContainer { Small = true };
                        row.Controls.Add(new StyledTableCell(buttonContainer));

                        // Badges are ordered by principal type code, then alphabetically by name
                        // within each type.
                        foreach (var priv in scope.OrderBy(p => p.PrincipalType_Code).ThenBy(p => p.Principal_Name))
                            buttonContainer.Controls.Add(CreatePrivilegeControl(table, priv));
                    }
                }
            }
            return table;
        }

        protected override void CreateContentControls(SimplePageControl container)
        {
            // The table is built first so the same instance can be given to both modal buttons as
            // the element to update on close.
            var tasksTable = this.CreateTasksTable();

            container.Controls.Add(

                new InfoBox(new P("All authenticated users in BuildMaster Free Edition always have full administrator access regardless of any permissions restricted or granted below."))
                {
                    Visible = LicensingInformation.Current.LicenseKey.LicenseType == Privobex.Licensing.BuildMasterLicenseType.Free,
                    BoxType = InfoBoxType.Warning
                },

                InfoBox.Info(
                    new P("The following table displays privileges scoped directly to the ", ApplicationCache.GetApplication(this.ApplicationId).Application_Name, " application only. "),
                    new P("To test, view, or modify permissions at the system or application group level, visit the ", new A(TasksPage.BuildUrl(), "System Tasks"), " page.")
                    {
                        // Only this pointer to the system-level page is hidden from users without
                        // the system security task; the first paragraph always shows.
                        Visible = WebUserContext.CanPerformTask(BuildMasterSecuredTask.ManageSecurity_System)
                    }
                ),

                tasksTable,

                new ActionButtonContainer(
                    new OpenModalButtonLink(ApplicationAddPrivilegePage.BuildUrl(this.ApplicationId, deny: true), "Add Restriction")
                    {
                        Class = "button solid red",
                        UpdateOnClose = tasksTable
                    },
                    new OpenModalButtonLink(ApplicationAddPrivilegePage.BuildUrl(this.ApplicationId, deny: false), "Add Permission")
                    {
                        Class = "button solid blue",
                        UpdateOnClose = tasksTable
                    }
                )
            );
        }

        protected override void AddSideBySideResources()
        {
            // Loads the page's own stylesheet, which holds the rules for the badge and row classes
            // set above.
            base.IncludeClientResource(new StylesheetResource("/pages/applications/settings/applicationtaskspage.cs.css"));
        }
    }
}
