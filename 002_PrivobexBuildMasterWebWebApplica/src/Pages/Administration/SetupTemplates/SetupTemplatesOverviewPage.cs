/*
 * Lists every stored setup template in a three-column table. Each title is read by building the
 * template from its row, and an empty store shows a single placeholder row.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.SetupTemplates;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.SetupTemplates
{
    /// <summary>
    /// The application setup templates that the advanced application settings offer: each one's
    /// name, title and whether it is active.
    /// </summary>
    [CanonicalUrl("/administration/setup-templates")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageApplications)]
    [PageTitle("Application Setup Templates")]
    internal sealed class SetupTemplatesOverviewPage : BuildMasterSimplePage
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<SetupTemplatesOverviewPage>();

        protected override void CreateChildControls()
        {
            // The header order here must match the order of the values in each row below.
            var table = new StyledTable(new StyledTableHeaderRow("Name", "Title", "Active"));
            var templates = DB.SetupTemplates_GetSetupTemplates();
            foreach (var data in templates)
            {
                table.Rows.Add(new StyledTableRow(
                    data.SetupTemplate_Name,
                    SetupTemplate.TryCreate(data)?.Title ?? string.Empty,
                    data.Active_Indicator ? "yes" : "no"
                ));
            }

            // The placeholder cell spans all three header columns.
            if (templates.Count == 0)
                table.Rows.Add(new StyledTableRow(new StyledTableCell("There are no setup templates.") { ColumnSpan = 3 }));

            this.MainContent.Add(
                new SimpleAdministrationBanner(this.Title),
                new ContentContainer(table)
            );
        }
    }
}
