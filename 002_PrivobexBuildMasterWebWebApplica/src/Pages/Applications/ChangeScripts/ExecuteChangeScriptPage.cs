/*
 * Serves a modal form that queues one change script for execution against a database connection
 * the user chooses. The script is loaded lazily from ScriptId and feeds both the application id
 * exposed through the security shim and the form. The connection list holds only connections of
 * the script's application where the user may execute change scripts in that connection's
 * application and environment. With none, the page shows an error and stops. Executing creates an
 * execution and closes the modal with the ExecutionInProgressPage URL for the new job.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Users;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.ChangeScripts
{
    [ModalPage(MinimumWidth = 600, MinimumHeight = 550)]
    [CanonicalUrl("/change-scripts/execute")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ExecuteChangeScripts)]
    internal sealed class ExecuteChangeScriptPage : BuildMasterSimplePage, ISecuredByApplicationShim
    {
        /// <summary>
        /// Lazy evaluates the lookup at most once per page instance, shared by the security shim
        /// and CreateChildControls.
        /// </summary>
        private Lazy<DatabaseChangeScripts_Extended> script;

        public ExecuteChangeScriptPage()
        {
            this.script = new Lazy<DatabaseChangeScripts_Extended>(() => DB.DatabaseChangeScripts_GetChangeScript(this.ScriptId));
        }

        [QueryStringArgument]
        public int ScriptId { get; set; }

        int? ISecuredByApplicationShim.ApplicationId => this.script.Value?.Application_Id;

        public static string BuildUrl(int scriptId) => HttpArgumentProvider.BuildUrl<ExecuteChangeScriptPage>(Arg("ScriptId", scriptId));

        protected override void CreateChildControls()
        {
            var script = this.script.Value;
            // The security shim tolerates a missing script by yielding null, but the form cannot
            // be built without one.
            if (script == null)
                throw new InvalidOperationException("Change script not found.");

            this.Title = "Execute " + script.Script_Name + " Change Script";

            bool canView;

            // The query is deferred, so each permission check runs when the select list enumerates
            // it. Every connection is checked against its own application and environment, and the
            // results are ordered by application name.
            var databases = from c in DB.DatabaseConnections_GetConnections(script.Application_Id)
                            where WebUserContext.CanPerformTask(BuildMasterSecuredTask.ExecuteChangeScripts, applicationId: c.Application_Id, environmentId: c.Environment_Id)
                            orderby c.Application_Name
                            select c;

            var ddlDatabase = new SelectList(
                from c in databases
                select new SelectListItem(c.DatabaseConnection_Name, c.DatabaseConnection_Id.ToString())
            );

            // With zero permitted connections only the error box is added and no execute button
            // exists. With exactly one, no placeholder is inserted, so that connection is the only
            // choice. With more than one, a selected "(select...)" item with an empty value goes
            // first, so the user must pick.
            if (ddlDatabase.Items.Count == 0)
            {
                this.MainContent.Add(InfoBox.Error($"The {script.Application_Name} application has no database connections, or you do not have permission to deploy change scripts to any of the associated environments."));
                return;
            }
            else if (ddlDatabase.Items.Count > 1)
            {
                ddlDatabase.Items.Insert(0, new SelectListItem("(select...)", string.Empty, selected: true));
            }

            // Viewing is checked apart from executing, so a user may run a script whose text they
            // cannot see; the editor and the warning below switch on this flag.
            canView = WebUserContext.CanPerformTask(BuildMasterSecuredTask.ViewChangeScripts, applicationId: script.Application_Id);

            var dbRequiredBox = new InfoBox(InfoBoxType.Error, "Database connection is required.") { Visible = false };
            var btnExecute = new PostBackButtonLink("Execute Change Script", () =>
            {
                // An empty value means the placeholder is still selected.
                if (string.IsNullOrWhiteSpace(ddlDatabase.SelectedValue))
                {
                    dbRequiredBox.Visible = true;
                    return;
                }

                // The selected value is a connection id from the list above, and the script id is
                // passed as a string; .Value unwraps the returned job id used for the progress
                // page URL.
                int executionJobId = DB.DatabaseChangeScripts_CreateExecution(int.Parse(ddlDatabase.SelectedValue), ScriptId.ToString(), null).Value;
                this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(executionJobId));
            });

            // The inactive warning is shown but does not block execution. The deployable field
            // shows when the script has a deployable or the legacy deployables setting is on.
            this.MainContent.Add(
                new InfoBox(InfoBoxType.Warning, "This change script is inactive.") { Visible = !script.Active_Indicator },
                new SlimFormField("Database:", ddlDatabase, dbRequiredBox),
                new SlimFormField("Script:", script.Script_Name),
                new SlimFormField("Release:", script.Release_Name),
                new SlimFormField("Deployable:", script.Deployable_Name) { Visible = script.Deployable_Id.HasValue || BuildMasterConfig.Legacy.Deployables },
                new SlimFormField("Group:", script.Group_Name),
                new TitledContainer("Script Text", 
                    new Div(new SimpleCodeEditor
                    {
                        Text = script.Script_Text,
                        ReadOnly = true,
                        Mode = "sqlserver",
                        Width = CssUnit.Percentage(100),
                        Height = 200,
                        DarkMode = UserConfig.DarkMode
                    }) { Visible = canView },
                    new InfoBox(InfoBoxType.Warning, "You do not have permission to view this change script.") { Visible = !canView }
                ),
                new ActionButtonContainer(
                    btnExecute,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
