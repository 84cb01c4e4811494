/*
 * Shows a modal that confirms deletion of one deployable and lets the user choose which related
 * data is purged with it. The deployable row is read once through a lazy loader, which serves both
 * the application-level security check and page building. Three checkboxes, all checked by
 * default, choose whether change scripts, configuration files and artifacts are purged. A change
 * script group field appears only when change scripts are kept. The delete button runs the purge
 * with the checkbox states and then closes the modal.
 */
using System;
using System.Linq;
using System.Web;
using Privobex.BuildMaster.Data;
using Privobex.Security;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Deployables
{
    [ModalPage]
    [CanonicalUrl("/deployables/delete")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ApplicationAdmin_View)]
    internal sealed class DeleteDeployablePage : BuildMasterSimplePage, ISecuredByApplicationShim
    {
        /// <summary>
        /// Defers the lookup until first use, so the query runs after DeployableId has been bound
        /// from the query string. It runs only once per request even though both the security shim
        /// and CreateChildControls read it. First() throws if the id matches no row.
        /// </summary>
        private Lazy<Data.Tables.Deployables_Extended> getDeployable;

        public DeleteDeployablePage()
        {
            this.getDeployable = new Lazy<Data.Tables.Deployables_Extended>(() => DB.Applications_GetDeployable(this.DeployableId).First());
        }

        [QueryStringArgument]
        public int DeployableId { get; set; }

        /// <summary>
        /// Security is scoped to the application that owns the deployable, and reading this forces
        /// the lazy lookup.
        /// </summary>
        int? ISecuredByApplicationShim.ApplicationId => this.getDeployable.Value.Application_Id;

        public static string BuildUrl(int deployableId) => HttpArgumentProvider.BuildUrl<DeleteDeployablePage>(Arg(nameof(DeployableId), deployableId));

        protected override void CreateChildControls()
        {
            var deployable = this.getDeployable.Value;

            this.Title = "Delete " + deployable.Deployable_Name + " Deployable";

            var chkIncludeChangeScripts = new AhCheckboxInput { Checked = true };
            var chkIncludeConfigFiles = new AhCheckboxInput { Checked = true };
            var chkIncludeArtifacts = new AhCheckboxInput { Checked = true };
            // Suggests the application's existing change script group names, dropping blank ones
            // and duplicates; for example, groups "Core", "", "Core" and "Reports" offer only
            // "Core" and "Reports".
            var txtChangeScriptGroup = new AhTextInput
            {
                IsIdRequired = true,
                MaxLength = 50,
                AutoCompleteValues = DB.DatabaseChangeScripts_GetChangeScripts(deployable.Application_Id, null, null, null).Select(cs => cs.Group_Name).Where(s => !String.IsNullOrWhiteSpace(s)).Distinct()
            };

            var b = new PostBackButtonLink(
                "Delete Deployable",
                () =>
                {
                    // Checkbox states are read when the button posts back, not when the controls
                    // are built. The group name is passed only when change scripts are not being
                    // deleted. With the box checked, the fifth argument is null whatever the text
                    // field holds.
                    DB.Applications_PurgeDeployableData(this.DeployableId, chkIncludeChangeScripts.Checked, chkIncludeConfigFiles.Checked, chkIncludeArtifacts.Checked, chkIncludeChangeScripts.Checked ? null : txtChangeScriptGroup.Value);
                    this.CloseModalWindow();
                }
            );

            var changeScriptGroupField = new Hideable(new SlimFormField("Change Script Group", txtChangeScriptGroup));
            // Hides the group field while the change script checkbox is checked, matching the case
            // where the purge receives null for the group.
            changeScriptGroupField.Add(Hideable.HideIfChecked(chkIncludeChangeScripts));

            this.MainContent.Add(
                InfoBox.Warning(
                    new Privobex.Web.Controls.SimpleHtml.P("Deleting a deployable is permanent."),
                    new Privobex.Web.Controls.SimpleHtml.P("This will remove the deployable as well as deployment plans, configuration files, and change scripts associated with the deployable. Are you sure you want to delete this deployable?")
                ),
                new TitledContainer(
                    "Related Components",
                    new SlimFormField("Delete Database Change Scripts", chkIncludeChangeScripts),
                    changeScriptGroupField,
                    new SlimFormField("Delete Configuration Files", chkIncludeConfigFiles),
                    new SlimFormField("Delete Build Artifacts", chkIncludeArtifacts)
                ),
                new ActionButtonContainer(
                    b,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
