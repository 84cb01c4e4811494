/*
 * Lists every application group in a table showing its parent's name, its applications and a
 * delete button, and offers a button that opens EditGroupPage as a modal to create a new group.
 * Groups are left-joined to themselves on the parent id, so a group with no matching parent still
 * gets a row, with "-" in the parent column. Application links come from ApplicationCache. Each
 * delete button calls the Delete Ajax method with the group id that was bound when the page
 * rendered, and asks for confirmation first.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Applications
{
    [CanonicalUrl("/administration/applications/groups")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ConfigureSystem)]
    [PageTitle("Manage Application Groups")]
    internal sealed class GroupsOverviewPage : BuildMasterSimplePage
    {
        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<GroupsOverviewPage>();
        }

        /// <summary>
        /// Called through the ActionHandlerDirective bound to each row's delete button; the id is
        /// fixed when the page is rendered.
        /// </summary>
        [AjaxMethod]
        private static void Delete(int id)
        {
            DB.ApplicationGroups_DeleteApplicationGroup(id);
        }
        /// <summary>
        /// Builds a link for each cached application whose group id equals groupId, with
        /// LiteralHtml(", ") items from Interleave's factory placed among the links. The result is
        /// stored as an object array so it can go straight into a table cell.
        /// </summary>
        private static object[] GetApplicationsInGroup(int groupId)
        {
            var link = ApplicationCache.GetApplications(false)
                .Where(a => a.ApplicationGroup_Id == groupId)
                .Select(
                    a => new SecuredLink
                    {
                        Text = a.Application_Name,
                        NavigateUrl = ApplicationOverviewPage.BuildUrl(a.Application_Id),
                        ApplicationId = a.Application_Id,
                        Tasks = new[] { BuildMasterSecuredTask.ManageLocalApprovers }
                    }
                )
                .Interleave(
                    () => new LiteralHtml(", ")
                )
                .ToArray();

            return link;
        }

        protected override void CreateChildControls()
        {
            // joined is a deferred LINQ query, so both Any and the foreach run it over allGroups.
            var allGroups = DB.ApplicationGroups_GetApplicationGroups();
            // GroupJoin followed by SelectMany over DefaultIfEmpty is the LINQ left outer join.
            // For example, a group "Web" whose parent id matches "Products" yields Web/Products.
            // "Products", with no match, yields Products with a null parent.
            var joined = allGroups.GroupJoin(
                    allGroups,
                    g => g.Parent_ApplicationGroup_Id,
                    pg => pg.ApplicationGroup_Id,
                    (g, groupsWithParents) => new { g, groupsWithParents }
                ).SelectMany((a) => a.groupsWithParents.DefaultIfEmpty(), (a, item) => new { a.g, parent = item });

            var table = new StyledTable(
                new StyledTableHeaderRow("Name", "Parent Group", "Applications", " ")
            );

            if (joined.Any())
            {
                foreach (var item in joined)
                {
                    // Computed before the row is built because its Length also decides whether the
                    // confirmation warns that the applications will become ungrouped.
                    var apps = GetApplicationsInGroup(item.g.ApplicationGroup_Id);
                    table.Rows.Add(
                        new StyledTableRow(
                                new ModalHyperLink(EditGroupPage.BuildUrl(item.g.ApplicationGroup_Id), item.g.ApplicationGroup_Name),
                                item.parent?.ApplicationGroup_Name ?? "-",
                                new StyledTableCell(apps),
                                new ActionButtonContainer(
                                    new SmallDeleteActionButton(ActionHandlerDirective.Create<int>(Delete, item.g.ApplicationGroup_Id))
                                    {
                                        RefreshOnClose = true,
                                        ConfirmationMessage = "Are you sure you want to delete the \"" + item.g.ApplicationGroup_Name + "\" application group?" +
                                            (apps.Length > 0 ? " The applications in this group will become ungrouped." : "")
                                    }
                                )
                        )
                    );
                }
            }
            else
            {
                // The column span of 4 covers all four header columns.
                table.Rows.Add(
                        new StyledTableRow(
                                new StyledTableCell(
                                    "There are no Application Groups to display."
                                )
                                {
                                    ColumnSpan = 4
                                }
                        )
                );
            }

            // The create button opens EditGroupPage.BuildUrl() with no id, which puts that page in
            // create mode.
            this.MainContent.Add(
                    new BreadcrumbBanner { { "Admin", AdministrationOverviewPage.BuildUrl() }, "Application Groups" },
                    new ContentContainer(
                        table,
                        new ActionButtonContainer(
                            new OpenModalButtonLink
                            {
                                Href = EditGroupPage.BuildUrl(),
                                InnerText = "Create New Application Group",
                            }
                        )
                    )
            );
        }
    }
}
