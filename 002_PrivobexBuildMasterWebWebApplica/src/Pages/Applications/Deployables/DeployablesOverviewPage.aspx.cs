/*
 * Builds an application's deployables settings page: a three-column table listing the
 * application's own deployables and those imported from other applications, under a deprecation
 * warning and the settings tabs. The application record is loaded first, and it supplies both the
 * page title and the owned deployables. A single permission check decides whether names become
 * edit links and whether the delete, import and create buttons are visible. Each edit, delete,
 * import and create modal is given the table as its UpdateOnClose target.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.CoreLayout;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Deployables
{
    [ApplicationCanonicalUrl("/deployables")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ViewApplicationDeployables)]
    [ApplicationNavigationCategory(PrimaryApplicationNavigationCategory.Settings)]
    internal sealed class DeployablesOverviewPage : ApplicationSimplePageBase
    {
        public static string BuildUrl(int applicationId)
        {
            return BuildBaseUrl<DeployablesOverviewPage>(applicationId);
        }

        protected override void CreateChildControls()
        {
            // The application ID comes from the page base; if no matching application row comes
            // back, the page fails with an exception instead of rendering an empty list.
            var application = DB.Applications_GetApplication(applicationId: this.ApplicationId).Applications_Extended.FirstOrDefault() ?? throw new InvalidOperationException("Invalid application ID.");
            this.Title = application.Application_Name + " Deployables";

            var table = new StyledTable(
                new StyledTableHeaderRow("Name","Dependencies",new StyledTableHeaderCell())
            )
            {
                IsIdRequired = true
            };

            // Computed once and reused below: it turns names into edit links and shows the delete
            // buttons and the import/create buttons, so a viewer without manage rights gets a
            // read-only table.
            var canManage = WebUserContext.CanPerformTask(BuildMasterSecuredTask.ManageApplicationDeployables, applicationId: this.ApplicationId);

            // Owned deployables come from the extended application record, sorted by name; each
            // row is the name (a modal edit link when canManage), a dependency summary, and a
            // delete button.
            foreach (var deployable in application.Deployables_Extended.OrderBy(d => d.Deployable_Name))
            {
                table.Rows.Add
                (
                    new StyledTableRow
                    (
                        canManage ? (object)new ModalHyperLink(EditDeployablePage.BuildUrl(deployable.Application_Id, deployable.Deployable_Id), deployable.Deployable_Name) { UpdateOnClose = table } : deployable.Deployable_Name,
                        new StyledTableCell
                        (
                            new Span("Dependencies: " + deployable.Dependencies_Count) { Visible = deployable.Dependencies_Count > 0 },
                            new LiteralHtml("<br/>") { Visible = deployable.Dependencies_Count > 0 },
                            new Span("Dependants: " + deployable.Dependants_Count) { Visible = deployable.Dependants_Count > 0 },
                            new I("none") { Visible = deployable.Dependencies_Count == 0 && deployable.Dependants_Count == 0 }
                        ),
                        new ActionButtonContainer(new SmallDeleteButton { Href = DeleteDeployablePage.BuildUrl(deployable.Deployable_Id), UpdateOnClose = table, Visible = canManage })
                    )
                );
            }

            // Imported deployables are fetched separately, sorted by source application and then
            // by name, and shown as "SourceApp::Name"; their dependency column is always "none".
            foreach (var importedDeployable in DB.Applications_GetImportedDeployables(applicationId: this.ApplicationId).OrderBy(d => d.ImportedFrom_Application_Name).ThenBy(d => d.Deployable_Name))
            {
                table.Rows.Add
                (
                    new StyledTableRow
                    (
                        importedDeployable.ImportedFrom_Application_Name + "::" + importedDeployable.Deployable_Name,
                        new I("none"),
                        new ActionButtonContainer(new SmallDeleteButton { Href = DeleteImportedDeployablePage.BuildUrl(this.ApplicationId, importedDeployable.Deployable_Id), UpdateOnClose = table, Visible = canManage })
                    )
                );
            }

            // The header row was passed to the constructor, so a count of one means neither loop
            // added a row; a single placeholder cell spanning all three columns fills the table
            // instead.
            if (table.Rows.Count == 1)
                table.Rows.Add(new StyledTableRow(new StyledTableCell("This application has no deployables.") { ColumnSpan = 3 }));

            this.MainContent.Add
            (
                new ApplicationNavigationBanner(this.ApplicationId, this.Title),
                new ContentContainer
                (
                    new ApplicationSettingsTabs(ApplicationSettingsTabs.SelectedTab.Deployables, this.ApplicationId),
                    InfoBox.Warning("Deployables have been deprecated in BuildMaster v7, and may be removed in a future version. See the ", PrivobexDocsLink.Deployables("Deployables Documentation"), " to learn more."),
                    table,
                    new ActionButtonContainer(new OpenModalButtonLink { InnerText = "Import Deployable", Href = ImportDeployablePage.BuildUrl(this.ApplicationId), UpdateOnClose = table }, new OpenModalButtonLink { InnerText = "Create Deployable", Href = EditDeployablePage.BuildUrl(this.ApplicationId, null), UpdateOnClose = table, Solid = true }) { Visible = canManage }
                )
            );
        }
    }
}
