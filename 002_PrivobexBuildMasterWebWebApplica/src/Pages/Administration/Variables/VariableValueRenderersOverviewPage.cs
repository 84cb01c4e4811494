/*
 * Lists variable value renderers in a filterable table, using the same Search, Scope and Count
 * argument names and the same tab strip as the system variables page. CreateChildControlsAsync
 * builds the filter controls and loads all renderers asynchronously. It then filters them in
 * memory, sorts by variable name, limits by Count, and adds one row per renderer with edit and
 * delete links to separate modal pages. Only the system, any and application/group scopes are
 * offered here.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Variables;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Tables = Privobex.BuildMaster.Data.Tables;
using VariablesPage = Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Variables.SystemVariablesOverviewPage;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Variables
{
    [PageTitle("Legacy Variable Value Renderers")]
    [CanonicalUrl("/administration/variables/value-renderers")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageAdvancedGlobalVariables)]
    internal sealed class VariableValueRenderersOverviewPage : BuildMasterSimplePage
    {
        [QueryStringArgument(IsOptional = true)]
        public string Count { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string SearchTerm { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string Scope { get; set; }

        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<VariableValueRenderersOverviewPage>();
        }

        protected override async Task CreateChildControlsAsync()
        {
            // Only three scope values are offered. Any other Scope in the query string, such as
            // "Server", falls to the switch default and shows everything that matched the search.
            var ddlBuildMasterVariableScope = new Select(
                new Option("System", ""),
                new Option("Any", "any"),
                new Option("Application/Group", "App")
            );

            var ddlCount = new Select(
                from n in new[] { 25, 50, 100, 250, 500, 1000 } select new Option(n.ToString()),
                new Option("all", "all")
            );

            var ctlSearch = new AhTextInput();

            var tblRenderers = new StyledTable(
                new StyledTableHeaderRow("Variable", "Scope", "Render Text", new StyledTableHeaderCell())
            );

            // The control keys equal the property names, so each control maps to its query-string
            // argument.
            var rw = new SimpleFilter(tblRenderers)
            {
                { "Count", ddlCount },
                { "Scope", ddlBuildMasterVariableScope },
                { "SearchTerm", ctlSearch }
            };

            this.HeadContent.Add(rw);

            var count = AH.ParseInt(this.Count);

            // All renderers are fetched at once and then filtered in memory by the lambda, which
            // reads this page's query-string properties.
            var values = await DB.VariableValueRenderers_GetVariableValueRenderersAsync();
            // Take(count ?? int.MaxValue) keeps every match when count is null. ToList
            // materialises the result once, so both the row loop and the empty check use the same
            // list.
            var renderers = values
                .Where(v =>
                {
                    // The name filter applies before any scope rule, ignoring case.
                    if (!string.IsNullOrEmpty(this.SearchTerm))
                    {
                        if (v.Variable_Name.IndexOf(this.SearchTerm, StringComparison.OrdinalIgnoreCase) < 0)
                            return false;
                    }

                    if (string.Equals(this.Scope, "any", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                    if (string.IsNullOrEmpty(this.Scope))
                    {
                        // The object cast lets ?? combine the two nullable ids, so the result is
                        // null only when both are null. A renderer with a null ApplicationGroup_Id
                        // and Application_Id 7 is therefore not system-level.
                        return ((v.ApplicationGroup_Id) ?? (object)v.Application_Id) == null;
                    }

                    switch (this.Scope)
                    {
                        case "App":
                            // The same combination inverted: true when either the application id
                            // or the group id is set.
                            return ((v.Application_Id) ?? (object)v.ApplicationGroup_Id) != null;
                        default:
                            return true;
                    }
                })
                .OrderBy(m => m.Variable_Name)
                .Take(count ?? int.MaxValue)
                .ToList();

            foreach (var v in renderers)
            {
                // The scope column shows the application name, else the group name, else "System".
                tblRenderers.Rows.Add(
                    new StyledTableRow(
                        new ModalHyperLink(EditVariableValueRendererPage.BuildUrl(v.VariableValueRenderer_Id), v.Variable_Name),
                        v.Application_Name ?? v.ApplicationGroup_Name ?? "System",
                        GetRenderText(v),
                        new ActionButtonContainer(
                            new SmallDeleteButton { Href = DeleteVariableValueRendererPage.BuildUrl(v.VariableValueRenderer_Id) }
                        )
                    )
                );
            }

            // Checks the materialised list, so an empty filter result gets a single message row.
            if (renderers.Count == 0)
            {
                tblRenderers.Rows.Add(
                    new StyledTableRow(
                        new StyledTableCell("There are no value renderers configured.") { ColumnSpan = 3 })
                );
            }

            // The Value Renderers tab is marked active, and the Variables tab links back to the
            // system variables page.
            this.MainContent.Add(
                new SimpleAdministrationBanner(
                    "Variable Value Renderers",
                    new BannerSection("Search:", new Div(ctlSearch) { Class = "search-container" }),
                    new BannerSection("Scope:", ddlBuildMasterVariableScope),
                    new BannerSection("Count:", ddlCount)
                ),
                new ContentContainer(
                    new UnderlinedTabs(
                        new Tab("Variables", VariablesPage.BuildUrl(), false),
                        new Tab("Value Renderers", BuildUrl(), true)
                    ),
                    new InfoBox(
                        new P(
                            "Variable value renderers are a legacy feature, and have been replaced by similar features inside of Release Templates. ",
                            "They are used to control or modify how a specific variable's value is rendered on an overview page. ",
                            "Visit our ",
                            new A("Value Renderers documentation") { Href = "https://docs.example/support/documentation/buildmaster/administration/value-renderers?utm_source=buildmaster&utm_medium=valuerenderer&utm_campaign=bminternal6" },
                            " for more information and use-cases. "
                        )
                    ),
                    tblRenderers,
                    new ActionButtonContainer(
                        new Privobex.Web.Controls.ButtonLinks.OpenModalButtonLink(EditVariableValueRendererPage.BuildUrl(), "Create Value Renderer"))
                )
            );
        }

        /// <summary>
        /// Shows Render_Text as preformatted content with the code-wrap class, inside a div.
        /// </summary>
        private static object GetRenderText(Tables.VariableValueRenderers_Extended v)
        {
            return new Div(
                new Pre(v.Render_Text) { Class = "code-wrap" }
            );
        }
    }
}
