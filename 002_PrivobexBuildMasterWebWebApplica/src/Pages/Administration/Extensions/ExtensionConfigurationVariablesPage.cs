/*
 * Renders an administration page that lists the configuration variables an extension declares,
 * with their stored values, scopes and delete buttons. CreateChildControls resolves the extension
 * by name and pairs each stored configuration variable with a BuildMasterVariable wrapper. It then
 * builds one table and wraps it in a banner, the shared extension tabs and an info box. Row links
 * open the edit page in a modal and refresh the table when it closes. Deletes go through the
 * DeleteVariable ajax method, and ExpandScopes turns a stored variable's scope columns into links.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Variables;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Variables;
using Privobex.Extensibility;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Extensions
{
    [CanonicalUrl("/administration/extensions/extension/variables")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageExtensionsConfiguration)]
    internal sealed class ExtensionConfigurationVariablesPage : BuildMasterSimplePage
    {
        /// <summary>
        /// Bound from the query string. It is matched case-insensitively when looking up the
        /// extension, but is passed unchanged to GetExtensionVariables and used as given in the
        /// title and text.
        /// </summary>
        [QueryStringArgument]
        public string ExtensionName { get; set; }

        /// <summary>
        /// ExtensionDetailsTabs uses this to link the Configuration tab here.
        /// </summary>
        public static string BuildUrl(string extensionName) => HttpArgumentProvider.BuildUrl<ExtensionConfigurationVariablesPage>(Arg("ExtensionName", extensionName));

        /// <summary>
        /// Each row's delete button calls this through ActionHandlerDirective, passing that row's
        /// stored Variable_Id.
        /// </summary>
        [AjaxMethod]
        private static void DeleteVariable(int id)
        {
            DB.Variables_DeleteVariable(id);
        }

        protected override void CreateChildControls()
        {
            this.Title = this.ExtensionName + " Extension Configuration Variables";
            // An unknown name throws rather than rendering an empty page.
            var ext = ExtensionsManager.GetExtensions().FirstOrDefault(e => string.Equals(e.Name, this.ExtensionName, StringComparison.OrdinalIgnoreCase));
            if (ext == null)
                throw new InvalidOperationException("Invalid extension name.");

            // Each tuple holds the declared name (Item1), its default value (Item2) and a list of
            // pairs (Item3). Each pair has a wrapper that supplies Scope, UnprocessedValue and
            // Sensitive, and the raw row that supplies Variable_Id and the scope ids.
            var managedVars = ExtensionConfigurationVariable.GetExtensionVariables(this.ExtensionName)
                .Select(ecv => Tuple.Create(
                    ecv.Name,
                    ecv.DefaultValue,
                    ecv.GetConfigurationVariables().Select(cv => Tuple.Create(new BuildMasterVariable(cv), cv)).ToList()
                ))
                .ToList();

            var tbl = new StyledTable(
                new StyledTableHeaderRow("Name", "Value", "Scope", "")
            )
            { ID = "tblVariables" };

            foreach (var v in managedVars)
            {
                // A placeholder Global row is added when there is no global stored variable or its
                // value is empty, so every declared variable keeps a link for setting its global
                // value. For example, a variable set only for one environment shows this
                // placeholder and the environment row. The placeholder's link carries only the
                // name, and it shows the default value in italics, or "not set".
                var globalVar = v.Item3.FirstOrDefault(var => var.Item1.Scope == BuildMasterVariableScope.Global);
                if (string.IsNullOrEmpty(globalVar?.Item1.UnprocessedValue))
                {
                    tbl.Rows.Add(
                        new StyledTableRow(
                            new ModalHyperLink(EditExtensionConfigurationVariablePage.BuildUrl(v.Item1), "$" + v.Item1) { UpdateOnClose = tbl },
                            new Privobex.Web.Controls.SimpleHtml.I(v.Item2 ?? "not set"),
                            new InlineButtonContainer("Global"),
                            ""
                        )
                    );
                }

                // Stored rows are ordered by name, then scope. Rows with an empty value are
                // skipped, so an empty global value appears only as the placeholder above.
                foreach (var r in v.Item3.OrderBy(v2 => v2.Item1.Name.ToString()).ThenBy(v2 => v2.Item1.Scope))
                {
                    if (!string.IsNullOrEmpty(r.Item1.UnprocessedValue))
                    {
                        tbl.Rows.Add(
                            new StyledTableRow(
                                new ModalHyperLink(EditExtensionConfigurationVariablePage.BuildUrl(v.Item1, r.Item2.Variable_Id), "$" + v.Item1) { UpdateOnClose = tbl },
                                r.Item1.Sensitive ? (object)new Privobex.Web.Controls.SimpleHtml.I("(hidden)") : r.Item1.UnprocessedValue,
                                new InlineButtonContainer(ExpandScopes(r.Item2)) { Small = true },
                                new ActionButtonContainer(
                                    new SmallDeleteActionButton(
                                        ActionHandlerDirective.Create(DeleteVariable, r.Item2.Variable_Id),
                                        "Deleting a variable may affect deployments and scripts. Are you sure you want to delete this variable?"
                                    )
                                    {
                                        UpdateOnClose = tbl
                                    }
                                )
                            )
                        );
                    }
                }
            }

            this.MainContent.Add(
                new Banner(
                    new BannerSection(
                        new Breadcrumb { { "Administration", AdministrationOverviewPage.BuildUrl() }, { "Extensions", ExtensionsOverviewPage.BuildUrl() } },
                        new H1(this.Title)
                    )
                ),
                new ContentContainer(
                    new ExtensionDetailsPage.ExtensionDetailsTabs(ext, ExtensionDetailsPage.ExtensionDetailsTabs.SelectedTab.Configuration),
                    InfoBox.Info(
                        new P(
                            "The ",
                            this.ExtensionName,
                            " extension offers configuration through variables. Editing the values on this page will simply ",
                            "create or update ",
                            new A(SystemVariablesOverviewPage.BuildUrl(), "configuration variables"),
                            "."
                        )
                    ),
                    tbl
                )
            );
        }

        /// <summary>
        /// Yields one control for each non-null scope column, in the order server, environment,
        /// server role, application group, application, deployable. A row with two columns set
        /// yields two links, and a row with none yields a single "Global" span. Each lookup queries
        /// the database once per rendered row, and the First() calls throw if the referenced record
        /// no longer exists.
        /// </summary>
        private static IEnumerable<object> ExpandScopes(Data.Tables.Variables v)
        {
            bool global = true;
            if (v.Server_Id != null)
            {
                global = false;
                var svr = DB.Servers_GetServer(v.Server_Id).Servers.First();
                yield return new ServerButtonLink(svr);
            }
            if (v.Environment_Id != null)
            {
                global = false;
                var scope = DB.Environments_GetEnvironment(v.Environment_Id).Environments_Extended.First();
                yield return new EnvironmentButtonLink(scope);
            }
            if (v.ServerRole_Id != null)
            {
                global = false;
                var r = DB.ServerRoles_GetServerRole(v.ServerRole_Id.Value);
                yield return new ServerRoleButtonLink(r);
            }
            if (v.ApplicationGroup_Id != null)
            {
                global = false;
                var ag = DB.ApplicationGroups_GetApplicationGroup(v.ApplicationGroup_Id);
                yield return new ModalHyperLink(Applications.EditGroupPage.BuildUrl(ag.ApplicationGroup_Id), "Group: " + ag.ApplicationGroup_Name);
            }
            if (v.Application_Id != null)
            {
                global = false;
                // If the application is not in the cache, the ?. leaves just the "Application: "
                // label.
                yield return new Span("Application: " + ApplicationCache.GetApplication(v.Application_Id.Value)?.Application_Name);
            }
            if (v.Deployable_Id != null)
            {
                global = false;
                var dep = DB.Applications_GetDeployable(v.Deployable_Id).First();
                yield return new A(Pages.Applications.Deployables.DeployablesOverviewPage.BuildUrl(dep.Application_Id), "Dep: " + dep.Application_Name);
            }

            if (global)
                yield return new Span("Global");
        }
    }
}
