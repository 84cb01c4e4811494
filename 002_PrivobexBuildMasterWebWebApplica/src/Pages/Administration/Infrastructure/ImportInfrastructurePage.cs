/*
 * Lets a user edit the current infrastructure as JSON and queue it for import. The editor is
 * filled with the existing infrastructure serialized as JSON. On Import, the text is deserialized
 * and validated, then written back out as UTF-8 bytes. Those bytes are packed with the three
 * option checkboxes into an ImportInfrastructureExecution, stored as a manual execution. The
 * service is told to run its dispatcher, and the modal closes onto that execution's progress page.
 * Validation errors keep the modal open and show the message instead.
 */
using System;
using System.IO;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.ManualExecutions;
using Privobex.BuildMaster.Infrastructure;
using Newtonsoft.Json;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Infrastructure
{
    [ModalPage(Width = 720, Height = 575)]
    [PageTitle("Import Infrastructure")]
    [CanonicalUrl("/administration/infrastructure/import")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ImportExportInfrastructure)]
    internal sealed class ImportInfrastructurePage : BuildMasterSimplePage
    {
        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<ImportInfrastructurePage>();
        }

        protected override void CreateChildControls()
        {
            // Starts the editor from the infrastructure as it is now, so an unchanged import
            // describes the current state.
            var originalJson = new AllInfrastructureJsonModel(DB.Infrastructure_GetInfrastructure());
            var txtInfrastructure = new SimpleCodeEditor
            {
                Text = originalJson.ToString(),
                Mode = "json",
                Width = CssUnit.Percentage(100),
                Height = 400,
                DarkMode = BuildMaster.Users.UserConfig.DarkMode
            };

            // All three options start checked, so by default an import deletes missing items,
            // includes variables and runs only as a dry run.
            var chkMirror = new AhCheckboxInput
            {
                LabelText = "Delete missing infrastructure",
                Checked = true,
            };
            var chkDryRun = new AhCheckboxInput
            {
                LabelText = "Dry-run mode (log only; do not save changes)",
                Checked = true,
            };
            var chkIncludeVariables = new AhCheckboxInput
            {
                LabelText = "Include variables",
                Checked = true,
            };

            var ctlError = new InfoBox(InfoBoxType.Error) { Visible = false };

            var btnImport = new PostBackButtonLink("Import", () =>
            {
                byte[] json;
                AllInfrastructureJsonModel model;

                using (var sr = new StringReader(txtInfrastructure.Text))
                using (var jr = new JsonTextReader(sr))
                {
                    // Any deserialization or validation exception is caught here. The error box is
                    // shown with its message, and the handler returns before any execution is
                    // created.
                    try
                    {
                        model = new JsonSerializer().Deserialize<AllInfrastructureJsonModel>(jr);
                        model.ValidateForImport();
                    }
                    catch (Exception ex)
                    {
                        ctlError.Visible = true;

                        ctlError.Controls.Add(new LiteralHtml("Validation failed: " + ex.Message, true));
                        return;
                    }

                    // The validated model is serialized again rather than storing the user's raw
                    // text. Flush must run before ToArray, because StreamWriter buffers and the
                    // bytes could otherwise be incomplete.
                    using (var ms = new MemoryStream())
                    using (var sw = new StreamWriter(ms, PrivobexLib.UTF8Encoding))
                    {
                        model.Write(sw, false);
                        sw.Flush();
                        json = ms.ToArray();
                    }
                }

                var export = new ImportInfrastructureExecution
                {
                    InfrastructureJson = json,
                    IncludeVariables = chkIncludeVariables.Checked,
                    Mirror = chkMirror.Checked,
                    DryRun = chkDryRun.Checked,
                };

                // The options are persisted as XML on a new manual execution record. RunExecuter
                // then asks the service to start the dispatcher that picks it up.
                var executionId = DB.Executions_CreateManualExecution("Import Infrastructure", Serialization.Persistence.SerializeToPersistedObjectXml(export), BuildMasterConfig.Service.HighAvailabilityMode).Value;
                BuildMasterServiceMessenger.RunExecuter("Execution Dispatcher");

                // Closing the modal takes the user to the progress page of the execution just
                // created.
                this.CloseModalWindow(Pages.Executions.ExecutionInProgressPage.BuildUrl(executionId));
            });

            this.MainContent.Add(
                ctlError,
                new SlimFormField("Options:", new Div(chkDryRun), new Div(chkMirror), new Div(chkIncludeVariables)),
                txtInfrastructure,
                new ActionButtonContainer(btnImport, new CloseModalButtonLink())
            );
        }
    }
}
