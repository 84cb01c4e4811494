/*
 * Serves a modal form that creates a database change script or edits an existing one. When
 * ScriptId is given the script is loaded lazily, and its application overrides the ApplicationId
 * argument; otherwise ApplicationId alone picks the application. CreateChildControls loads the
 * application with its deployables, builds the release, deployable, group, name, status and SQL
 * editor inputs, and fills them from the existing script when there is one. The save handler runs
 * only when page validation passes, including the name uniqueness check. It then writes through
 * DatabaseChangeScripts_CreateOrUpdateChangeScript and closes the modal.
 */
using System;
using System.Linq;
using System.Web.UI;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Users;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications.ChangeScripts;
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
    [CanonicalUrl("/change-scripts/edit")]
    [ModalPage(MinimumWidth = 720, MinimumHeight = 550)]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageChangeScripts)]
    internal sealed class CreateOrUpdateChangeScriptPage : BuildMasterSimplePage, ISecuredByApplicationShim
    {
        /// <summary>
        /// Yields null without a database call when no ScriptId was supplied; the page uses that
        /// null to tell adding apart from editing.
        /// </summary>
        private Lazy<DatabaseChangeScripts_Extended> getScript;

        public CreateOrUpdateChangeScriptPage()
        {
            this.getScript = new Lazy<DatabaseChangeScripts_Extended>(() =>
            {
                if (!this.ScriptId.HasValue)
                    return null;

                return DB.DatabaseChangeScripts_GetChangeScript(this.ScriptId);
            });
        }

        [QueryStringArgument(IsOptional = true)]
        public int? ApplicationId { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public int? ScriptId { get; set; }

        /// <summary>
        /// The script's own application wins over the query argument. For example, ScriptId=7
        /// belonging to application 3 with ApplicationId=5 gives 3. With no script it falls back to
        /// ApplicationId, which may itself be null.
        /// </summary>
        private int? RealApplicationId => this.getScript.Value?.Application_Id ?? this.ApplicationId;

        int? ISecuredByApplicationShim.ApplicationId => this.RealApplicationId;

        /// <summary>
        /// Both arguments are optional: scriptId opens an existing script, applicationId alone
        /// opens an empty form for that application.
        /// </summary>
        public static string BuildUrl(int? applicationId = null, int? scriptId = null) => HttpArgumentProvider.BuildUrl<CreateOrUpdateChangeScriptPage>(Arg("ApplicationId", applicationId), Arg("ScriptId", scriptId));

        protected override void CreateChildControls()
        {
            var applicationInfo = DB.Applications_GetApplication(this.RealApplicationId, null);
            // An empty Applications_Extended result means the id matched no application, and the
            // page throws rather than building a form.
            var application = applicationInfo.Applications_Extended.FirstOrDefault();
            if (application == null)
                throw new ArgumentException("Invalid application.");

            var script = this.getScript.Value;
            if (script != null)
                this.Title = "Edit " + application.Application_Name + " \"" + script.Script_Name + "\" Database Change Script";
            else
                this.Title = "Add " + application.Application_Name + " Database Change Script";

            var ddlReleaseNumber = new ReleasePicker { ApplicationId = application.Application_Id };

            // The "(none)" item has an empty value; an edited script with no deployable selects it
            // through the ?? fallback below.
            var ddlDeployable = new SelectList
            {
                ID = "ddlDeployable",
                Items = { new SelectListItem("(none)", string.Empty) }
            };
            ddlDeployable.Items.AddRange(
                from d in applicationInfo.Deployables_Extended
                orderby d.Deployable_Name
                select new SelectListItem(d.Deployable_Name, d.Deployable_Id.ToString())
            );

            var txtName = new AhTextInput
            {
                Required = true,
                ValueValidationMessage = "Script names must be unique per application and release, and there is already a script with this name."
            };
            // Returning true accepts the name. Keeping the current name of the script being edited
            // is always accepted, compared ignoring case, so renaming "Setup" to "SETUP" skips the
            // lookup. Otherwise the name is rejected when any script returned for the selected
            // release matches it ignoring case.
            txtName.ServerValidate = value =>
            {
                if (script != null && string.Equals(value, script.Script_Name, StringComparison.OrdinalIgnoreCase))
                    return true;

                // The query runs at validation time, so the release selected in the picker at that
                // point decides which scripts count as duplicates.
                var existingScripts = DB.DatabaseChangeScripts_GetChangeScripts(this.ApplicationId, ddlReleaseNumber.SelectedReleaseNumber, true, null);
                return !existingScripts.Any(s => string.Equals(s.Script_Name, txtName.Value, StringComparison.OrdinalIgnoreCase));
            };

            // Suggestions are the distinct, non-blank group names of the application's existing
            // scripts; input is capped at 50 characters.
            var txtChangeScriptGroup = new AhTextInput
            {
                MaxLength = 50,
                AutoCompleteValues = DB.DatabaseChangeScripts_GetChangeScripts(this.ApplicationId, null, null, null)
                    .Select(cs => cs.Group_Name)
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Distinct()
            };

            var chkActive = new AhCheckboxInput
            {
                LabelText = "This script is active",
                Checked = true
            };

            var txtScript = new SimpleCodeEditor
            {
                ID = "txtScript",
                Width = 670,
                Height = 300,
                Mode = "sqlserver",
                DarkMode = UserConfig.DarkMode
            };

            // Stored values replace the defaults, so an edited script shows its saved status
            // instead of the checked default.
            if (script != null)
            {
                ddlReleaseNumber.SelectedReleaseNumber = script.Release_Number;
                // A null deployable maps to the empty value of the "(none)" item.
                ddlDeployable.SelectedValue = script.Deployable_Id?.ToString() ?? string.Empty;
                txtName.Value = script.Script_Name;
                txtChangeScriptGroup.Value = script.Group_Name;
                chkActive.Checked = script.Active_Indicator;
                txtScript.Text = script.Script_Text;
            }

            var btnSave = new PostBackButtonLink("Save Change Script", () =>
            {
                // IsValid includes txtName.ServerValidate; on failure nothing is saved and the
                // modal stays open with the messages.
                if (!this.IsValid)
                    return;

                // ScriptId is null for a new script. The active flag comes from the checkbox only
                // when editing, because the status field is hidden for new scripts and they are
                // saved as active.
                DB.DatabaseChangeScripts_CreateOrUpdateChangeScript(
                    this.RealApplicationId,
                    ddlReleaseNumber.SelectedValue,
                    AH.ParseInt(ddlDeployable.SelectedValue),
                    txtName.Value.Trim(),
                    txtScript.Text,
                    script != null ? chkActive.Checked : true,
                    txtChangeScriptGroup.Value,
                    this.ScriptId
                );

                this.CloseModalWindow();
            });

            // The deployable field shows when the application has at least one deployable or the
            // legacy deployables setting is on; the status field shows only when editing.
            this.MainContent.Add(
                new SlimFormField("Release:", ddlReleaseNumber)
                {
                    HelpText = "The release number associated with a change script determines the initial ordering that scripts are executed based on the release sequence. Scripts associated with the same release are ordered by the lexical name of the change script (e.g. \"10. Script Name\" runs before \"2. Script Name\")."
                },
                new SlimFormField("Deployable:", ddlDeployable) { Visible = ddlDeployable.Items.Count > 1 || BuildMasterConfig.Legacy.Deployables },
                new SlimFormField("Group:", txtChangeScriptGroup),
                new SlimFormField("Script name:", txtName),
                new SlimFormField("Status:", chkActive)
                {
                    HelpText = "Inactive change scripts cannot be executed against a database provider and cannot be downloaded.",
                    Visible = script != null
                },
                new Div(
                    new Div(new B("Script:")) { Style = "margin: 5px 0;" },
                    new Div(txtScript) { Style = "border: 1px solid #d6d6d6;" }
                ),
                new ActionButtonContainer(
                    btnSave,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
