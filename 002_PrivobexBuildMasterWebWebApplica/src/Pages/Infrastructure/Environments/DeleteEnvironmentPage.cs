/*
 * Modal confirmation page that permanently deletes one environment named by a required
 * query-string id. Rendering loads the environment only to build the title. The red Purge button
 * calls Environments_DeleteEnvironment. On success the modal closes toward the overview page; any
 * exception is shown in an error box that is otherwise hidden.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Controls;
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
    [CanonicalUrl("/administration/environments/delete-environment")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageSystemInfrastructure)]
    internal sealed class DeleteEnvironmentPage : BuildMasterSimplePage, ISecuredByEnvironment
    {
        [Privobex.Web.HttpArgs.QueryStringArgument]
        public int EnvironmentId { get; set; }

        /// <summary>
        /// Exposes the required id as a nullable value for ISecuredByEnvironment.
        /// </summary>
        int? ISecuredByEnvironment.EnvironmentId => this.EnvironmentId;

        public static string BuildUrl(int environmentId)
        {
            return Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<DeleteEnvironmentPage>(Privobex.Web.PageFree.SimplePageBase.Arg(nameof(EnvironmentId), environmentId));
        }

        protected override void CreateChildControls()
        {
            // First() throws when the id matches no environment, so an unknown id fails the page
            // before any controls are built.
            var environment = DB.Environments_GetEnvironment(this.EnvironmentId).Environments_Extended.First();
            this.Title = "Delete " + environment.Environment_Name + " Environment";

            var ctlError = new InfoBox(InfoBoxType.Error) { Visible = false };
            var btnDelete = new PostBackButtonLink { InnerText = "Purge Environment" };
            btnDelete.Classes.Add("button");
            btnDelete.Classes.Add("solid");
            btnDelete.Classes.Add("red");
            btnDelete.Click = () =>
            {
                try
                {
                    DB.Environments_DeleteEnvironment(this.EnvironmentId);
                    // The modal is closed with the overview URL, because the deleted environment's
                    // own page no longer has anything to show.
                    this.CloseModalWindow(EnvironmentOverviewPage.BuildUrl());
                }
                catch (Exception ex)
                {
                    // The exception text is appended to the error box, and the modal stays open so
                    // the user can close it.
                    ctlError.Controls.Add(new P("The environment could not be deleted: " + ex.Message));
                    ctlError.Visible = true;
                }
            };

            this.MainContent.Add(
                ctlError,
                new InfoBox(InfoBoxType.Warning, new P("Purging an environment is permanent.")),
                new Layout.ActionButtonContainer(btnDelete, new CloseModalButtonLink())
            );
        }
    }
}
