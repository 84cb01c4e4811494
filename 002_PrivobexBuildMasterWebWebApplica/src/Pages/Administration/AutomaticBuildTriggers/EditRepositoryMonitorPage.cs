/*
 * Edits a repository monitor in a modal page. With an id it loads the saved row and deserializes
 * its configuration; otherwise it creates an instance of the given type. The form and the
 * privilege check both take the scope from the saved row or from the ApplicationId argument, and
 * saving checks the chosen scope again before writing. The type's own settings are bound to an
 * extension editor, copied into a new instance on save, and serialized into the row.
 */
using System;
using System.Linq;
using System.Reflection;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.RepositoryMonitors;
using Privobex.BuildMaster.Web.Security;
using Privobex.Extensibility.RepositoryMonitors;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Editors;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.AutomaticBuildTriggers
{
    /// <summary>
    /// Creates a repository monitor of a type (optionally in an application), or edits a saved
    /// one: its name, scope, the script it runs, the server it runs on, whether it is active, and
    /// the type's own settings. Types marked UseScheduleUI are worded as scheduled jobs.
    /// </summary>
    [ModalPage(Width = 800, Height = 600)]
    [PageTitle("Create Repository Monitor")]
    [CanonicalUrl("/administration/repository-monitors/edit")]
    internal sealed class EditRepositoryMonitorPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Set when editing; when it is null, RepositoryMonitorType must name the type to create.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? RepositoryMonitorId { get; set; }
        [QualifiedTypeQueryStringArgument(IsOptional = true)]
        public Type RepositoryMonitorType { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? ApplicationId { get; set; }

        public static string BuildUrl(int repositoryMonitorId) => HttpArgumentProvider.BuildUrl<EditRepositoryMonitorPage>(Arg(nameof(RepositoryMonitorId), repositoryMonitorId));
        /// <summary>
        /// Used for a new monitor; a null applicationId leaves the scope at global by default.
        /// </summary>
        public static string BuildUrl(Type repositoryMonitorType, int? applicationId = null) => HttpArgumentProvider.BuildUrl<EditRepositoryMonitorPage>(Arg(nameof(RepositoryMonitorType), repositoryMonitorType), Arg(nameof(ApplicationId), applicationId));

        protected override void CreateChildControls()
        {
            RepositoryMonitors_Extended saved = null;
            RepositoryMonitor monitor;
            if (this.RepositoryMonitorId != null)
            {
                saved = DB.RepositoryMonitors_GetRepositoryMonitor(this.RepositoryMonitorId).RepositoryMonitors_Extended.FirstOrDefault();
                // An unknown or deleted monitor closes the dialog, as the branches page does.
                if (saved == null)
                {
                    this.CloseModalWindow();
                    return;
                }
                // The saved XML decides the monitor's type, so RepositoryMonitorType is not used
                // when editing.
                monitor = Persistence.DeserializeFromPersistedObjectXml<RepositoryMonitor>(saved.RepositoryMonitor_Configuration, true);
            }
            else
            {
                // Creating needs RepositoryMonitorType set to a RepositoryMonitor type with a
                // public parameterless constructor.
                monitor = (RepositoryMonitor)Activator.CreateInstance(this.RepositoryMonitorType);
            }

            // If the type has no such attribute, the wording stays "Repository Monitor".
            var noun = monitor.GetType().GetCustomAttribute<RepositoryMonitorPropertiesAttribute>()?.UseScheduleUI == true ? "Scheduled Job" : "Repository Monitor";
            this.Title = (saved == null ? "Create " : "Edit ") + noun;

            var txtName = new AhTextInput { Required = true, MaxLength = 255, Value = saved?.RepositoryMonitor_Name };

            // A saved monitor keeps its own scope and ignores the ApplicationId argument.
            var scopeApplicationId = saved != null ? saved.Application_Id : this.ApplicationId;
            // The empty value is the global scope: both the script rule and the save treat a
            // selection that does not parse to a number as global.
            var ddlApplication = new SelectList(new SelectListItem("(global)", string.Empty));
            ddlApplication.Items.AddRange(
                from a in ApplicationCache.GetApplications(false)
                orderby a.ApplicationGroup_Name, a.Application_Name
                select new SelectListItem(a.Application_Name, a.Application_Id.ToString(), false, a.ApplicationGroup_Name)
            );
            // For example, an Application_Id of 12 selects the item whose value is "12", and null
            // selects "(global)".
            ddlApplication.SelectedValue = scopeApplicationId?.ToString() ?? string.Empty;

            var txtPlan = new AhTextInput
            {
                MaxLength = 255,
                Value = saved?.Plan_Name,
                // A global monitor has no application to build, so it must name a script.
                ServerValidate = val => !string.IsNullOrWhiteSpace(val) || AH.ParseInt(ddlApplication.SelectedValue) != null
                    ? new ValidationResults(true)
                    : new ValidationResults(false, "A global " + noun.ToLower() + " must name an OtterScript script."),
                ServerValidateIfNullOrEmpty = true
            };

            var ddlServer = new SelectList(new SelectListItem("(none)", string.Empty));
            ddlServer.Items.AddRange(
                from s in DB.Servers_GetServers(false)
                orderby s.Server_Name
                select new SelectListItem(s.Server_Name, s.Server_Id.ToString())
            );
            // A monitor with no server keeps "(none)" selected.
            ddlServer.SelectedValue = saved?.ExecuteOn_Server_Id?.ToString() ?? string.Empty;

            // New monitors start active.
            var chkActive = new AhCheckboxInput { LabelText = noun + " is active", Checked = saved?.Active_Indicator ?? true };

            var editor = new ExtensionEditor(monitor.GetType());
            // The editor shows the current settings; the loaded instance itself is not written
            // back on save.
            editor.BindToInstance(monitor);

            this.MainContent.Add(
                new P(monitor.GetType().GetCustomAttribute<System.ComponentModel.DescriptionAttribute>()?.Description),
                new SlimFormField("Name:", txtName),
                new SlimFormField("Application:", ddlApplication),
                new SlimFormField("OtterScript script:", txtPlan) { HelpText = "The script to run; when empty, a build of the application is created." },
                new SlimFormField("Run on server:", ddlServer),
                editor.EditorControl,
                new SlimFormField("Active:", chkActive),
                new ActionButtonContainer(
                    new PostBackButtonLink("Save " + noun, () =>
                    {
                        var applicationId = AH.ParseInt(ddlApplication.SelectedValue);
                        // The scope chosen may differ from the one checked when the page opened.
                        ValidateScope(applicationId);

                        // Settings go into a fresh instance of the same type, so the saved XML
                        // holds that type's defaults overlaid with the editor's values rather than
                        // the loaded object.
                        var newMonitor = (RepositoryMonitor)Activator.CreateInstance(monitor.GetType());
                        editor.WriteToInstance(newMonitor);

                        // A null RepositoryMonitorId creates a row; otherwise the existing row is
                        // updated. A blank script is stored as null, which the help text describes
                        // as creating a build of the application.
                        DB.RepositoryMonitors_CreateOrUpdateRepositoryMonitor(
                            this.RepositoryMonitorId,
                            txtName.Value.Trim(),
                            Persistence.SerializeToPersistedObjectXml(newMonitor),
                            applicationId,
                            AH.ParseInt(ddlServer.SelectedValue),
                            string.IsNullOrWhiteSpace(txtPlan.Value) ? null : txtPlan.Value.Trim(),
                            chkActive.Checked
                        );
                        this.CloseModalWindow();
                    }),
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// A monitor in an application needs that application's ManageApplicationRepositoryMonitors;
        /// a global one the system-wide ManageRepositoryMonitors (as for deleting one).
        /// </summary>
        internal static void ValidateScope(int? applicationId)
        {
            if (applicationId != null)
                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.ManageApplicationRepositoryMonitors, null, applicationId);
            else
                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.ManageRepositoryMonitors);
        }

        /// <summary>
        /// For an edit, the scope comes from the saved row. A row that no longer exists gives a
        /// null Application_Id, so the global privilege is required.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
            if (this.RepositoryMonitorId != null)
                ValidateScope(DB.RepositoryMonitors_GetRepositoryMonitor(this.RepositoryMonitorId).RepositoryMonitors_Extended.FirstOrDefault()?.Application_Id);
            else
                ValidateScope(this.ApplicationId);
        }
    }
}
