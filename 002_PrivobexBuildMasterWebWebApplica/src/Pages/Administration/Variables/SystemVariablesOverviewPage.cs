/*
 * Lists variables for administrators in a filterable table, with a tab that links to the
 * value-renderers page. CreateChildControls builds the Search, Scope and Count controls and passes
 * them to CanonicalVariables. CanonicalVariables registers them in a SimpleFilter under the same
 * names as the three optional query-string properties, then filters, sorts and limits the variable
 * rows by those properties. Each row gets an edit link, the value or a hidden marker, scope links
 * from ExpandScopes, and a delete button bound to the DeleteVariable Ajax method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Variables;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Tables = Privobex.BuildMaster.Data.Tables;
using ExtensionConfigurationVariablePage = Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Extensions.EditExtensionConfigurationVariablePage;
using ApplicationsPage = Privobex.BuildMaster.Web.WebApplication.Pages.Applications.ApplicationOverviewPage;
using DeployablesPage = Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Deployables.DeployablesOverviewPage;
using EditGroupPage = Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Applications.EditGroupPage;
using CreateOrEditVariablePage = Privobex.BuildMaster.Web.WebApplication.Pages.Variables.CreateOrEditVariablePage;
using EditJsonVariablesPage = Privobex.BuildMaster.Web.WebApplication.Pages.Variables.EditJsonVariablesPage;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Variables
{
    [CanonicalUrl("/administration/variables")]
    [PageTitle("System Variables")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageAdvancedGlobalVariables)]
    internal sealed class SystemVariablesOverviewPage : BuildMasterSimplePage
    {
        /// <summary>
        /// CanonicalVariables reads these three as raw strings: a null or empty SearchTerm applies
        /// no name filter, and a null or empty Scope means system-level variables only.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string Count { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string SearchTerm { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string Scope { get; set; }

        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<SystemVariablesOverviewPage>();
        }

        protected override void CreateChildControls()
        {
            // Option values must match the strings the filter checks. The empty value selects
            // system level, "App" matches application or group scope, and "any" turns scope
            // filtering off. The enum names such as ServerRole line up with the literal switch
            // cases. The Deployable option is visible only when legacy deployables are enabled or
            // the current Scope already equals Deployable (ignoring case), so an existing filter
            // stays selectable.
            var ddlBuildMasterVariableScope = new Select(
                new Option("System", ""),
                new Option("Environment", BuildMasterVariableScope.Environment.ToString()),
                new Option("Server Role", BuildMasterVariableScope.ServerRole.ToString()),
                new Option("Server", BuildMasterVariableScope.Server.ToString()),
                new Option("Application/Group", "App"),
                new Option("Deployable", BuildMasterVariableScope.Deployable.ToString()){ Visible = BuildMasterConfig.Legacy.Deployables || string.Equals(Scope, BuildMasterVariableScope.Deployable.ToString(), StringComparison.OrdinalIgnoreCase) },
                new Option("Any", "any"));

            // Fixed page sizes plus "all"; rows are limited only when the parsed Count is
            // non-null.
            var ddlCount = new Select(from n in new[] { 25, 50, 100, 250, 500, 1000 } select new Option(n.ToString()), new Option("all", "all"));
            var ctlSearch = new AhTextInput();

            this.MainContent.Add(
                new SimpleAdministrationBanner(
                    "System Variables",
                    new BannerSection("Search:", new Div(ctlSearch) { Class = "search-container" }),
                    new BannerSection("Scope:", ddlBuildMasterVariableScope),
                    new BannerSection("Count:", ddlCount)
                ),
                new ContentContainer(
                    new UnderlinedTabs(
                        new Tab("Variables", BuildUrl(), true),
                        new Tab("Value Renderers", VariableValueRenderersOverviewPage.BuildUrl(), false)
                    ),
                    this.CanonicalVariables(ddlCount, ddlBuildMasterVariableScope, ctlSearch)
                )
            );
            this.IncludeClientResource(Privobex.Web.ClientResources.PrivobexLibWebCR.inedojq_actionhyperlink);
        }

        private object CanonicalVariables(Select cnt, Select scope, AhTextInput ctlSearch)
        {
            // Four header columns, which the empty-result row spans.
            var tblVariables = new StyledTable(new StyledTableHeaderRow("Name", "Value", "Scope", ""));
            // The keys Count, Scope and SearchTerm are the same names as this page's query-string
            // properties, which ties each control to the argument the filter below reads.
            var rw = new SimpleFilter(tblVariables)
            {
                { "Count", cnt },
                { "Scope", scope },
                { "SearchTerm", ctlSearch }
            };

            this.HeadContent.Add(rw);

            var count = AH.ParseInt(this.Count);

            // The name search runs first for every scope, so SearchTerm "db" with Scope "any"
            // still drops a variable named "Timeout".
            IEnumerable<Tables.Variables> variables = DB.Context.Default.Variables_GetVariables()
                .Where(v =>
                {
                    if (!string.IsNullOrEmpty(this.SearchTerm))
                    {
                        if (v.Variable_Name.IndexOf(this.SearchTerm, StringComparison.OrdinalIgnoreCase) < 0)
                            return false;
                    }

                    // "any" is compared ignoring case and accepts everything that passed the
                    // search.
                    if (string.Equals(this.Scope, "any", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                    // System level means all six scope ids are null, so a variable with only an
                    // Environment_Id set is excluded.
                    if (string.IsNullOrEmpty(this.Scope))
                    {
                        return v.ApplicationGroup_Id == null && v.Application_Id == null && v.Deployable_Id == null && v.Environment_Id == null &&
                            v.ServerRole_Id == null && v.Server_Id == null;
                    }

                    // Unlike the "any" check, these cases are case-sensitive. A value such as
                    // "server", or any unknown scope, falls to default and shows every variable
                    // that matched the search.
                    switch (this.Scope)
                    {
                        case "App":
                            // Covers both application and application group variables, matching
                            // the "Application/Group" option.
                            return (v.Application_Id != null) || (v.ApplicationGroup_Id != null);
                        case "ServerRole":
                            return v.ServerRole_Id != null;
                        case "Environment":
                            return v.Environment_Id != null;
                        case "Deployable":
                            return v.Deployable_Id != null;
                        case "Server":
                            return v.Server_Id != null;
                        default:
                            return true;
                    }
                })
                .OrderBy(v => v.Variable_Name);
            // Take is applied after sorting by name, so Count 25 shows the first 25 names
            // alphabetically; a null count shows all matches.
            if (count != null)
                variables = variables.Take(count.Value);

            // The query is a lazily evaluated IEnumerable with no count, so this flag records
            // whether the loop produced any row.
            bool any = false;
            foreach (var v in variables)
            {
                any = true;
                // Names recognised by ExtensionConfigurationVariable.IsDefined open the extension
                // configuration editor, and all others open the general variable editor. Sensitive
                // values are never decoded and show a hidden placeholder; other values are decoded
                // from bytes as UTF-8. ExpandScopes performs its lookups separately for each
                // listed row.
                tblVariables.Rows.Add(
                    new StyledTableRow(
                        new ModalHyperLink
                        {
                            Href = ExtensionConfigurationVariable.IsDefined(v.Variable_Name)
                            ? ExtensionConfigurationVariablePage.BuildUrl(v.Variable_Name, v.Variable_Id, true)
                            : CreateOrEditVariablePage.BuildUrl(v.Variable_Id),
                            InnerText = PrefixedVariableName(v),
                            UpdateOnClose = tblVariables
                        },
                        (!v.Sensitive_Indicator) ? PrivobexLib.UTF8Encoding.GetString(v.Variable_Value) : (object)new I("(hidden)"),
                        new InlineButtonContainer(ExpandScopes(v)) { Small = true },
                        new ActionButtonContainer(
                            new SmallDeleteActionButton(
                                ActionHandlerDirective.Create<int>(DeleteVariable, v.Variable_Id),
                                "Deleting a variable may affect plan executions. Are you sure you want to delete this variable?"
                            )
                            {
                                UpdateOnClose = tblVariables
                            }
                        )
                    )
                );
            }

            // When nothing matched, a single message row spans all four columns.
            if (!any)
            {
                tblVariables.Rows.Add(
                    new StyledTableRow(
                        new StyledTableCell("There are no variables to display in the selected scope.") { ColumnSpan = 4 })
                );
            }

            return new Div(
                tblVariables,
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new Privobex.Web.Controls.ButtonLinks.OpenModalButtonLink { Href = EditJsonVariablesPage.BuildUrl(), InnerText = "Edit as JSON", UpdateOnClose = tblVariables, Class = "button solid grey" }
                    ),
                    new Privobex.Web.Controls.ButtonLinks.OpenModalButtonLink { Href = CreateOrEditVariablePage.BuildUrl(), InnerText = "Add Variable", UpdateOnClose = tblVariables }
                )
            );
        }

        private static string PrefixedVariableName(Privobex.BuildMaster.Data.Tables.Variables v)
        {
            char prefix;

            if (v.ValueType_Code == "S")
            {
                prefix = '$';
            }
            else if (v.ValueType_Code == "V")
            {
                prefix = '@';
            }
            else if (v.ValueType_Code == "M")
            {
                prefix = '%';
            }
            else
            {
                prefix = '?';
            }

            return prefix + v.Variable_Name;
        }

        /// <summary>
        /// Invoked through the directive on each row's delete button, with that row's Variable_Id.
        /// A null lookup result returns without error. The permission check runs before the delete
        /// call, so if the check throws, the delete is never reached.
        /// </summary>
        [AjaxMethod]
        [ForceManualTaskValidation]
        private static void DeleteVariable(int id)
        {
            var variable = DB.Variables_GetVariable(id);
            if (variable == null)
                return;

            Util.Variables.ValidateManagePermissions(variable);

            DB.Variables_DeleteVariable(id);
        }

        /// <summary>
        /// Produces scope items lazily with yield, so each lookup runs only as the sequence is
        /// enumerated. Every non-null scope id adds one item in a fixed order: server, environment,
        /// role, group, application, deployable. global stays true only when all six ids are null,
        /// and then "Global" is the single output. For example, Environment_Id and Application_Id
        /// set yields an environment link and then an "App:" link.
        /// </summary>
        private static IEnumerable<object> ExpandScopes(Tables.Variables v)
        {
            var global = true;

            if (v.Server_Id != null)
            {
                global = false;
                // First throws InvalidOperationException if the lookup returns no server row.
                var server = DB.Servers_GetServer(v.Server_Id).Servers.First();
                yield return new ServerButtonLink(server);
            }
            if (v.Environment_Id != null)
            {
                global = false;
                var env = DB.Environments_GetEnvironment(v.Environment_Id).Environments_Extended.First();
                yield return new EnvironmentButtonLink(env);
            }
            if (v.ServerRole_Id != null)
            {
                global = false;
                var role = DB.ServerRoles_GetServerRole(v.ServerRole_Id);
                yield return new ServerRoleButtonLink(role);
            }
            if (v.ApplicationGroup_Id != null)
            {
                global = false;
                var group = DB.ApplicationGroups_GetApplicationGroup(v.ApplicationGroup_Id);
                yield return new ModalHyperLink(EditGroupPage.BuildUrl(group.ApplicationGroup_Id), "Group: " + group.ApplicationGroup_Name);
            }
            if (v.Application_Id != null)
            {
                global = false;
                var app = BuildMaster.ApplicationCache.GetApplication(v.Application_Id.Value);
                yield return new A(ApplicationsPage.BuildUrl(app.Application_Id), "App: " + app.Application_Name);
            }
            if (v.Deployable_Id != null)
            {
                global = false;
                var dep = DB.Applications_GetDeployable(v.Deployable_Id).First();
                // The link goes to the owning application's deployables page, and its label joins
                // both names, for example "Dep: Web::Api".
                yield return new A(DeployablesPage.BuildUrl(dep.Application_Id), "Dep: " + dep.Application_Name + "::" + dep.Deployable_Name);
            }

            if (global)
            {
                yield return new Span("Global");
            }
        }
    }
}
