/*
 * Lists every stored user directory in a table. Each row has the directory name as a link to the
 * edit modal, its user- and group-level privilege counts as a link to the tasks page, and a delete
 * button. The buttons below open either the type picker or the hybrid-directory editor directly,
 * and each refreshes the table when its modal closes. CanDeleteDirectory is applied both to the
 * delete button's visibility and inside the Ajax delete method.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Extensibility.UserDirectories;
using Privobex.Extensions.UserDirectories;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security.UserDirectories
{
    [PageTitle("Manage User Directories")]
    [CanonicalUrl("/administration/security/manage-directories")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageServerLevelSecurity)]
    internal sealed class ManageUserDirectoriesPage : BuildMasterSimplePage
    {
        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<ManageUserDirectoriesPage>();
        }

        /// <summary>
        /// Id 1 and the directory set as the web user directory in the configuration are protected.
        /// Every other id can be deleted.
        /// </summary>
        private static bool CanDeleteDirectory(int id)
        {
            return id != 1 && id != BuildMaster.BuildMasterConfig.Web.UserDirectoryId;
        }
        /// <summary>
        /// The same rule is checked here on the server, so a request for a protected id does
        /// nothing and raises no error.
        /// </summary>
        [AjaxMethod]
        private static void DeleteDirectory(int id)
        {
            if (CanDeleteDirectory(id))
            {
                DB.UserDirectories_DeleteDirectory(id);
            }
        }

        protected override void CreateChildControls()
        {
            var tbl = new StyledTable(new StyledTableHeaderRow("Directory", "Privileges Defined", ""))
            {
                ID= "tblUserDirectories"
            };

            foreach (var ud in DB.UserDirectories_GetDirectories())
            {
                UserDirectory u = null;
                try
                {
                    // A directory that fails to instantiate is ignored here, so it still gets a
                    // row. Its edit modal then shows the deserialization error.
                    u = Factory.CreateUserDirectory(ud);
                }
                catch
                {
                }

                // Counts privileges by principal type code, "U" for users and "G" for groups. A
                // missing code gives 0, so three user and no group privileges read "3 user-level /
                // 0 group-level".
                var grouped = DB.Security_GetPrivileges(ud.UserDirectory_Id, null)
                    .GroupBy(p => p.PrincipalType_Code)
                    .ToDictionary(g => g.Key, g => g.Count());
                int users = grouped.GetValueOrDefault("U");
                int groups = grouped.GetValueOrDefault("G");

                tbl.Rows.Add(
                    new StyledTableRow(
                        new ModalHyperLink(CreateOrEditUserDirectoryPage.BuildUrl(ud.UserDirectory_Id), ud.UserDirectory_Name),
                        new A(TasksPage.BuildUrl(ud.UserDirectory_Id), $"{users} user-level / {groups} group-level"),
                        new SmallDeleteActionButton(ActionHandlerDirective.Create<int>(DeleteDirectory, ud.UserDirectory_Id))
                        {
                            Visible = CanDeleteDirectory(ud.UserDirectory_Id),
                            ConfirmationMessage = "Are you sure you want to delete this directory? It cannot be undone.",
                            RefreshOnClose = true
                        }
                    )
                );
            }

            this.MainContent.Add(
                new SimpleAdministrationBanner(
                    "Manage User Directories"
                ),
                new ContentContainer(
                    InfoBox.Warning(new B("This page is intended for advanced users only. "), "Configuring a user directory incorrectly may result in users (including you) being unable to log-in or use the software."),
                    tbl,
                    new ActionButtonContainer(
                        new LeftAlignedButtonContainer(
                            new ButtonLink(Pages.Credentials.ListSecureCredentialsPage.BuildUrl(), "Secure Credentials") { Class = "button solid grey" }
                        ),
                        new OpenModalButtonLink(CreateOrEditUserDirectoryPage.BuildUrl(typeof(HybridUserDirectory)), "Create Hybrid User Directory")
                        {
                            // When the modal closes, the directory table is refreshed so a newly
                            // saved directory appears.
                            UpdateOnClose = tbl
                        },
                        new OpenModalButtonLink(SelectNewUserDirectoryTypePage.BuildUrl(), "Add User Directory")
                        {
                            UpdateOnClose = tbl
                        }
                    )
                )
            );
        }
    }
}
