/*
 * Modal page that creates an environment when no id is given and edits the name and parent of an
 * existing one otherwise. Rendering loads the environment, if any, and builds a name input with
 * server-side validation, a parent picker and a save button. Saving calls
 * Environments_CreateOrUpdateEnvironment, clears WebUserContext's cache and closes the modal. A
 * rename warning appears only in edit mode.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Layout = Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.Security;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Environments
{
    [ModalPage]
    [PageTitle("Add Environment")]
    [CanonicalUrl("/administration/environments/edit")]
    [AlternateUrl("/administration/environments/rename-environment")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageSystemInfrastructure)]
    internal sealed class CreateOrEditEnvironmentPage : BuildMasterSimplePage, ISecuredByEnvironment
    {
        [Privobex.Web.HttpArgs.QueryStringArgument(IsOptional = true)]
        public int? EnvironmentId { get; set; }

        /// <summary>
        /// Reports the optional id through ISecuredByEnvironment; it is null on the create path.
        /// </summary>
        int? ISecuredByEnvironment.EnvironmentId => this.EnvironmentId;

        public static string BuildUrl(int? environmentId = null)
        {
            return Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<CreateOrEditEnvironmentPage>(Privobex.Web.PageFree.SimplePageBase.Arg(nameof(EnvironmentId), environmentId));
        }

        protected override void CreateChildControls()
        {
            // FirstOrDefault leaves environment null when no row comes back, which keeps the
            // attribute title and empty fields, so the page acts as a create form.
            var environment = DB.Environments_GetEnvironment(EnvironmentId).Environments_Extended.FirstOrDefault();
            if (environment != null)
                Title = "Edit " + environment.Environment_Name + " Environment";

            var txtEnvironmentName = new AhTextInput
            {
                Required = true,
                Value = environment?.Environment_Name,
                ServerValidate = value =>
                {
                    // Names are compared trimmed and case-insensitively, so " Prod" clashes with
                    // "prod". The environment's own row is excluded by id, so saving an unchanged
                    // name passes. In create mode the id is null, so no row is excluded.
                    if (DB.Environments_GetEnvironments().Any(e => string.Equals(e.Environment_Name.Trim(), value.Trim(), StringComparison.OrdinalIgnoreCase) && e.Environment_Id != environment?.Environment_Id))
                        return new ValidationResults(false, "Environments must have a unique name");

                    // Only a name that passes the uniqueness check reaches the shared name-format
                    // check.
                    return CommonNameValidator.Environment(value);
                }
            };

            var ddlParentEnvironment = new EnvironmentPicker
            {
                SelectedEnvironmentId = environment?.Parent_Environment_Id
            };

            var btnSave = new PostBackButtonLink { InnerText = "Save Environment" };
            btnSave.Click = () =>
            {
                // A failure in any validator, including the ServerValidate above, stops the save
                // here.
                if (!this.IsValid)
                    return;

                // The last argument is the page's EnvironmentId, which is null on create. The
                // fourth slot, which ResequenceEnvironmentsPage fills with a display order, is
                // null here.
                DB.Environments_CreateOrUpdateEnvironment(
                    txtEnvironmentName.Value,
                    null,
                    ddlParentEnvironment.SelectedEnvironmentId,
                    null,
                    this.EnvironmentId
                );

                // The cache is cleared after the write and before the modal closes.
                WebUserContext.InvalidateCache();
                this.CloseModalWindow(true);
            };
            // Shown only when an id was supplied, that is when editing.
            var warningBox = new InfoBox(InfoBoxType.Warning, new B("Renaming an environment may break pipelines. "), "Pipeline targets reference environments by name, so renaming an environment without editing your pipelines may cause errors.")
            {
                Visible = EnvironmentId != null
            };

            this.MainContent.Add(
                warningBox,
                new SlimFormField("Environment name:", txtEnvironmentName),
                new SlimFormField("Parent environment:", ddlParentEnvironment),
                new Layout.ActionButtonContainer(btnSave, new CloseModalButtonLink())
            );
        }
    }
}
