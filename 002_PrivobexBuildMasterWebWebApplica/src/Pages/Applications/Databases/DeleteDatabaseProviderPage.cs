/*
 * Modal page that asks for confirmation and then deletes one database connection.
 * CreateChildControls loads the connection by ProviderId, checks two privileges scoped to its
 * application and environment, and renders a warning with a postback delete button and a close
 * button. The button's callback deletes the connection and closes the modal.
 */
namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Databases
{
    using System;
    using Privobex.BuildMaster.Data;
    using Privobex.BuildMaster.Web.Security;
    using Privobex.Web.Controls;
    using Privobex.Web.Controls.ButtonLinks;
    using Privobex.Web.Controls.SimpleHtml;
    using Privobex.Web.PageFree;
    using Privobex.Web.Controls.Layout;
    using Privobex.Web.HttpArgs;
    using Privobex.Security;

    [ModalPage, CanonicalUrl("/databases/delete-provider"), SecuredTaskRequired(BuildMasterSecuredTask.Delete_DatabaseServer)]
    internal sealed class DeleteDatabaseProviderPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        [QueryStringArgument]
        public int ProviderId { get; set; }

        public static string BuildUrl(int providerId)
        {
            return HttpArgumentProvider.BuildUrl<DeleteDatabaseProviderPage>(
                Arg(nameof(ProviderId), providerId)
            );
        }

        protected override void CreateChildControls()
        {
            var connection = DB.DatabaseConnections_GetConnection(this.ProviderId);
            // A missing connection throws before any privilege check runs.
            if (connection == null)
                throw new ArgumentException("Invalid connection ID.");

            // Both tasks must pass: deleting database servers in the connection's application, and
            // managing database commands in its application and environment.
            SecurityPrivileges.ValidatePrivileges(
                new ScopedTask(
                    BuildMasterSecuredTask.Delete_DatabaseServer,
                    applicationId: connection.Application_Id
                ),
                new ScopedTask(
                    BuildMasterSecuredTask.DatabaseCommands_Manage,
                    applicationId: connection.Application_Id,
                    environmentId: connection.Environment_Id
                )
            );

            this.Title = "Delete " + connection.DatabaseConnection_Name;

            var deleteButton = new PostBackButtonLink(
                "Delete Database Connection",
                () =>
                {
                    DB.DatabaseConnections_DeleteConnection(this.ProviderId);
                    // No result data goes back to the opening page.
                    this.CloseModalWindow(sendModalDataBack: false);
                }
            );

            this.MainContent.Add(
                InfoBox.Warning(
                    new P("Deleting a database from BuildMaster will remove the execution history stored within BuildMaster, but it will not delete the execution history stored within the database itself."),
                    new P("Are you sure you want to delete this database? This cannot be undone.")
                ),
                new ActionButtonContainer(
                    deleteButton,
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// The body is empty; this page's scoped checks run in CreateChildControls once the
        /// connection's application and environment are loaded.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
