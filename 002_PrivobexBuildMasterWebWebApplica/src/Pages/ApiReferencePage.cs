/*
 * Renders a reference table of the non-internal stored procedures reported by the database, each
 * paired with the API method registered under the same name. Each row from the helper context is
 * matched against ApiMethodInfo.Methods by name and is skipped if nothing matches. Inputs come
 * from reflection on the matched method, and outputs come from the CSV columns of the row. Each
 * procedure adds two table rows, and the table is placed after a banner, tabs and an info box.
 */
using System.Data;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Reference;
using Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api;
using Privobex.Data;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages
{
    [CanonicalUrl("/reference/api")]
    internal sealed class ApiReferencePage : BuildMasterSimplePage, IPrivilegesValidator
    {
        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<ApiReferencePage>();
        }

        protected override void CreateChildControls()
        {
            var table = new StyledTable(new StyledTableHeaderRow(new object[] { "", "Input", "Output" }));

            // Only rows whose Internal_Indicator reads exactly "N" are listed; any other value,
            // including an empty one, leaves the procedure off the page.
            foreach (DataRow dr in new BuildMaster_GetStoredProcInfo().ExecuteDataTable().Rows.Cast<DataRow>().Where(dr => dr["Internal_Indicator"].ToString() == "N"))
            {
                // A procedure with no entry, or an entry whose Method is null, is skipped, so the
                // page lists only procedures that have both a database row and a registered
                // method.
                var method = ApiMethodInfo.Methods.GetValueOrDefault(dr["StoredProc_Name"].ToString())?.Method;
                if (method == null) continue;

                // Nullable types are unwrapped, so an int? parameter shows as Int32. Splitting an
                // empty CSV gives one empty string, which the Where filter drops, so an empty
                // column yields an empty array.
                var info = new
                {
                    StoredProc_Name = dr["StoredProc_Name"].ToString(),
                    ReturnType_Name = dr["ReturnType_Name"].ToString(),

                    InputParameters = method.GetParameters().Select(arg => new
                    {
                        Name = arg.Name,
                        Type = System.Nullable.GetUnderlyingType(arg.ParameterType) ?? arg.ParameterType
                    }),

                    DataTableNames = dr["DataTableNames_Csv"].ToString().Split(',').Where(s => !string.IsNullOrEmpty(s)).ToArray(),

                    OutputPropertyNames = dr["OutputPropertyNames_Csv"].ToString().Split(',').Where(s => !string.IsNullOrEmpty(s)).ToArray(),

                    Description_Text = dr["Description_Text"].ToString(),
                    Summary_Text = dr["Description_Text"].ToString()
                };

                // The anchor named after the procedure lets a link jump to its entry with a
                // fragment; the description is inserted as raw HTML.
                table.Rows.Add(new StyledTableRow(
                    new StyledTableCell(
                        new LiteralHtml("<a name=\"" + info.StoredProc_Name + "\"></a>"), new B(info.StoredProc_Name), new LiteralHtml("<br />" + info.Description_Text)
                    )
                    { ColumnSpan = 3 }
                ));
                // Inputs show one per line as "name (Type)", or "none" for a parameterless method.
                // Listed output properties take precedence; otherwise the return type picks the
                // text. For example, DataSet with tables "A,B" gives "DataSet (A, B)", while
                // DataRow and DataTable show only the first table name.
                table.Rows.Add(new StyledTableRow(" ", new StyledTableCell(new LiteralHtml(string.Join("<br />", info.InputParameters.Select(p => string.Format("{0} ({1})", p.Name, p.Type.Name)).DefaultIfEmpty("<em>none</em>").ToArray()))),
                    new StyledTableCell(new LiteralHtml(info.OutputPropertyNames.Length > 0 ? string.Join("<br />", info.OutputPropertyNames) :
                        info.ReturnType_Name == "DataRow" ? "DataRow (" + info.DataTableNames.FirstOrDefault() + ")" :
                        info.ReturnType_Name == "DataTable" ? "DataTable (" + info.DataTableNames.FirstOrDefault() + ")" :
                        info.ReturnType_Name == "DataSet" ? "DataSet (" + string.Join(", ", info.DataTableNames) + ")" :
                        "<em>none</em>"))));
            }

            this.MainContent.Add(
                new ReferenceBanner("BuildMaster API Reference"),
                new ContentContainer(
                    new ReferenceTabs(ReferenceTabs.SelectedTab.Api),
                    InfoBox.Info("The BuildMaster Native API is a lower-level API that effectively wraps the BuildMaster data layer, and this page contains auto-generated ",
                        "API methods. You should use other API endpoints when possible, as they are much easier to use and will likely not change from version-to-version. ",
                        "See our ", PrivobexDocsLink.BuildMasterApiEndpoints("BuildMaster API Endpoints & Methods Documentation"), " to learn more."),
                    table
                )
            );
        }

        /// <summary>
        /// Empty, so this page adds no privilege check of its own.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }

        /// <summary>
        /// Loads the procedure's whole reader into a DataTable, so the rows can be filtered with
        /// LINQ once the reader has been read.
        /// </summary>
        private sealed class BuildMaster_GetStoredProcInfo : BuildMasterDatabaseContext
        {
            public DataTable ExecuteDataTable()
            {
                var table = new DataTable();
                table.Load(this.Execute("__BuildMaster_GetStoredProcInfo").Reader);
                return table;
            }
        }
    }
}
